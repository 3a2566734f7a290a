using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using AldeRex.Ransomware;
using AldeRex.Tests.FileSystems;

namespace AldeRex.Tests.Ransomware;

/// <summary>
/// A case as the analyst builds it: an original PDF and its copy XORed with a 4-byte key (".xyz"
/// appended), a ransom note, a small .mdf with pages overwritten, a PE sample (this project's own
/// dll) and a VMDK holding a FAT volume; with an intel folder of the test's own family and a YARA
/// rule for it.
/// </summary>
public sealed class RansomCaseFixture : IDisposable
{
    public TempDir Dir { get; } = new();
    public static readonly byte[] Key = [0x13, 0x37, 0xC0, 0xDE];
    public RansomCase Case { get; }
    public IntelDb Intel { get; }
    public AnalysisResult Result { get; }

    public RansomCaseFixture()
    {
        var ev = Directory.CreateDirectory(Dir["evidence"]).FullName;
        var original = Encoding.ASCII.GetBytes("%PDF-1.4\n" + string.Concat(Enumerable.Range(0, 600).Select(i => $"{i} 0 obj << /Type /Page /N {i} >> endobj\n")) + "%%EOF\n");
        File.WriteAllBytes(Path.Combine(ev, "report.pdf"), original);
        File.WriteAllBytes(Path.Combine(ev, "report.pdf.xyz"), original.Select((b, i) => (byte)(b ^ Key[i % 4])).ToArray());
        File.WriteAllText(Dir["HOW_TO_RESTORE.txt"], "YOUR FILES ARE ENCRYPTED by xyzlock.\nWrite to recover@example.org with your ID: 7f3a9c2e11d4\n");
        File.WriteAllBytes(Path.Combine(ev, "shop.mdf"), Mdf());
        File.Copy(typeof(Analyzer).Assembly.Location, Dir["sample.dll"]);
        Tool.Run("truncate", "-s", "8M", Dir["fat.img"]);
        Tool.Run("mkfs.vfat", Dir["fat.img"]);
        File.WriteAllText(Dir["inside.txt"], "guest file");
        Tool.Run("mcopy", "-i", Dir["fat.img"], Dir["inside.txt"], "::/inside.txt");
        Tool.Run("qemu-img", "convert", "-f", "raw", "-O", "vmdk", Dir["fat.img"], Path.Combine(ev, "guest.vmdk"));

        var intel = Directory.CreateDirectory(Dir["intel"]).FullName;
        File.WriteAllText(Path.Combine(intel, "families.json"), """
            { "families": [ { "Id": "xyzlock", "Name": "XyzLock",
              "Extensions": [ { "Kind": "literal", "Value": ".xyz", "Specific": true } ],
              "NoteKeywords": [ "YOUR FILES ARE ENCRYPTED", "xyzlock" ],
              "Decryptors": [ { "Name": "XyzLock decryptor", "Source": "test" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(intel, "Rules")).FullName, "note.yar"), YaraTests.Rule);
        Intel = new IntelDb(intel, Dir["user-intel"]);

        Case = CaseStore.Create(Dir["cases"], new RansomCase { Customer = "Ada" });
        Case.Evidence.Add(new EvidenceRef { Path = ev, IsFolder = true });
        Case.Evidence.Add(new EvidenceRef { Path = Dir["HOW_TO_RESTORE.txt"], Role = EvidenceRole.Note });
        Case.Evidence.Add(new EvidenceRef { Path = Dir["sample.dll"], Role = EvidenceRole.Sample });
        File.CreateSymbolicLink(Dir["unreadable.exe"], Dir["gone.exe"]);
        Case.Evidence.Add(new EvidenceRef { Path = Dir["unreadable.exe"], Role = EvidenceRole.Sample });
        Result = Analyzer.Run(Case, Intel, new AnalysisOptions());
    }

    /// <summary>64 pages: the file header at 0, the boot page at 9, and pages 2 (an allocation map)
    /// and 20-30 overwritten with random bytes.</summary>
    private static byte[] Mdf()
    {
        var db = new byte[64 * 8192];
        for (var p = 0; p < 64; p++)
        {
            var page = db.AsSpan(p * 8192, 8192);
            page[0] = 1;
            page[1] = p switch { 0 => 15, 9 => 13, 2 => 8, _ => 1 };
            BinaryPrimitives.WriteUInt32LittleEndian(page[32..], (uint)p);
            BinaryPrimitives.WriteUInt16LittleEndian(page[36..], 1);
        }
        BinaryPrimitives.WriteUInt16LittleEndian(db.AsSpan(9 * 8192 + 100), 904);
        Encoding.Unicode.GetBytes("shop").CopyTo(db, 9 * 8192 + 148);
        var rnd = new Random(9);
        foreach (var p in new[] { 2 }.Concat(Enumerable.Range(20, 11))) rnd.NextBytes(db.AsSpan(p * 8192, 8192));
        return db;
    }

    public void Dispose() => Dir.Dispose();
}

public class AnalysisTests(RansomCaseFixture fx) : IClassFixture<RansomCaseFixture>
{
    [Fact]
    public void A_case_analyses_to_cipher_note_database_guest_volume_and_family()
    {
        var r = fx.Result;
        Assert.False(r.Stopped, string.Join("; ", r.Warnings));

        var pair = Assert.Single(r.Pairs);
        Assert.EndsWith("report.pdf.xyz", pair.Encrypted);
        Assert.Equal((CipherClass.WeakXor, (int?)4), (pair.Diff.Crypto.Cipher, pair.Diff.Crypto.XorPeriod));
        Assert.Equal(RansomCaseFixture.Key, pair.Diff.Crypto.XorKey);
        Assert.Equal(".xyz", r.DominantExtension);
        // A weak XOR keeps the text's low entropy, so only the pair shows it.
        Assert.Contains(r.Files, f => f.Facts.Name == "report.pdf.xyz" && f.Map!.Scope == EncryptionScope.NotEncrypted);

        var note = Assert.Single(r.Notes);
        Assert.Contains("recover@example.org", note.Text);

        var db = Assert.Single(r.Databases);
        Assert.Equal((64L, 12L, "shop", 904), (db.Pages, db.Encrypted, db.Boot!.Name, db.Boot.Version));
        Assert.Equal(SqlDamage.EncryptedTables, db.Damage);

        var vm = Assert.Single(r.VirtualDisks);
        Assert.Equal(1L, Assert.Single(vm.GuestVolumes).Files);

        var sample = Assert.Single(r.Samples);
        Assert.True(sample.Pe is { IsPe: true, IsDotNet: true, IsDll: true });
        // A sample that can't be read is a warning, and the analysis goes on.
        Assert.Contains(r.Warnings, w => w.StartsWith(fx.Dir["unreadable.exe"]));

        Assert.Equal(("XyzLock", "xyzlock"), (r.Family, r.FamilyId));
        // The rule's malware_association names the family, so its hit on the note is evidence.
        Assert.Contains("ransomware_yara", r.Candidates.Single(c => c.FamilyId == "xyzlock").EvidenceKinds);
        Assert.True(r.ConfidenceLevel >= ConfidenceLevel.Medium);
        Assert.Contains(r.RecoveryMethods, d => d.Name == "XyzLock decryptor");
        Assert.Equal(AnalysisResult.LevelName(r.Level), r.LevelText);
    }

    [Fact]
    public void A_saved_result_reloads_with_its_lists()
    {
        CaseStore.SaveResult(fx.Case, fx.Result);
        var back = CaseStore.LoadResult(CaseStore.Load(fx.Case.Folder))!;
        Assert.Equal(fx.Result.Pairs[0].Diff.Changed.Count, back.Pairs[0].Diff.Changed.Count);
        Assert.NotEmpty(back.Pairs[0].Diff.Crypto.Findings);
        Assert.Equal(fx.Result.VirtualDisks[0].GuestVolumes, back.VirtualDisks[0].GuestVolumes);
        Assert.Equal(fx.Result.VirtualDisks[0].Chain, back.VirtualDisks[0].Chain);
        Assert.Equal(fx.Result.Samples[0].Pe!.Sections.Count, back.Samples[0].Pe!.Sections.Count);
        Assert.Equal(fx.Result.Databases[0].Critical, back.Databases[0].Critical);
        Assert.Single(CaseStore.List(Path.GetDirectoryName(fx.Case.Folder)!));
    }
}

public class NamingTests
{
    [Fact]
    public void Appended_extensions_keep_one_dot_and_underscored_names_keep_their_extension()
    {
        var locked = Names.Parse("report.docx.lockedxyz");
        Assert.Equal((".docx", ".lockedxyz"), (locked.OriginalExtension, locked.AppendedExtension));
        var id = Names.Parse("photo.jpg_id-1A2B3C.xyz");
        Assert.Equal(("photo.jpg", ".xyz", "1A2B3C"), (id.OriginalName, id.AppendedExtension, id.EmbeddedId));
        var plain = Names.Parse("annual_report.docx");
        Assert.Equal(("annual_report.docx", ".docx", null), (plain.OriginalName, plain.OriginalExtension, plain.AppendedExtension));
    }

    [Fact]
    public void A_listed_ransom_token_after_a_known_format_is_the_appended_extension()
    {
        var locky = Names.Parse("photo.png.locky");
        Assert.Equal(("photo.png", ".png", ".locky"), (locky.OriginalName, locky.OriginalExtension, locky.AppendedExtension));
        var locked = Names.Parse("ledger.csv.locked");
        Assert.Equal(("ledger.csv", ".locked"), (locked.OriginalName, locked.AppendedExtension));
        var plain = Names.Parse("report.docx");
        Assert.Equal(("no_appended_extension", null), (plain.Pattern, plain.AppendedExtension));
    }
}

public class PeTests
{
    [Fact]
    public void A_section_whose_raw_end_passes_4_GiB_is_listed_unmeasured()
    {
        using var dir = new TempDir();
        var pe = new byte[1024];
        "MZ"u8.CopyTo(pe);
        BinaryPrimitives.WriteInt32LittleEndian(pe.AsSpan(60), 64);
        "PE\0\0"u8.CopyTo(pe.AsSpan(64));
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(68), 0x14C);
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(70), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(84), 224);
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(88), 0x10B);
        var section = pe.AsSpan(64 + 24 + 224, 40);
        ".text"u8.CopyTo(section);
        BinaryPrimitives.WriteUInt32LittleEndian(section[16..], 0x200);      // raw size
        BinaryPrimitives.WriteUInt32LittleEndian(section[20..], 0xFFFFFF00); // raw offset
        File.WriteAllBytes(dir["odd.exe"], pe);

        var info = PeAnalyzer.Analyze(dir["odd.exe"]);
        Assert.True(info.IsPe);
        var text = Assert.Single(info.Sections);
        Assert.Equal((".text", 0.0), (text.Name, text.Entropy));
    }
}

public class VeeamTests
{
    [Fact]
    public void A_veeam_file_reports_its_metadata_slots()
    {
        using var dir = new TempDir();
        var vbk = new byte[3 << 20];
        BinaryPrimitives.WriteUInt32LittleEndian(vbk, 9);
        BinaryPrimitives.WriteUInt32LittleEndian(vbk.AsSpan(267), 1 << 20);
        // Slot 1 at 4 KiB: data-model 1, two UUIDs, and the CRC-32 of all after the CRC field.
        BinaryPrimitives.WriteUInt32LittleEndian(vbk.AsSpan(4096 + 4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(vbk.AsSpan(4096 + 116), 2);
        new Random(1).NextBytes(vbk.AsSpan(4096 + 120, 32));
        BinaryPrimitives.WriteUInt32LittleEndian(vbk.AsSpan(4096), Samples.Crc(vbk.AsSpan(4096 + 4, 120 + 32)));
        // Slot 2 at 8 KiB: the same layout with a wrong CRC.
        BinaryPrimitives.WriteUInt32LittleEndian(vbk.AsSpan(8192 + 4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(vbk.AsSpan(8192 + 116), 2);
        for (var i = 1 << 20; i < vbk.Length; i += 4096) new byte[] { 0x0F, 0, 0, 0xF8 }.CopyTo(vbk, i);
        File.WriteAllBytes(dir["b.vbk"], vbk);

        var r = VirtualAnalysis.AnalyzeVeeam(dir["b.vbk"]);
        Assert.True(r.HeaderSane);
        Assert.Equal(new[] { (4096L, true), (8192L, false) }, r.Slots.Select(s => (s.Slot, s.Crc)));
        Assert.True(r.SamplesWithBlocks > 0);
    }
}

public class EncryptionMapTests
{
    [Fact]
    public void An_encrypted_head_and_an_appended_trailer_are_mapped()
    {
        using var dir = new TempDir();
        var text = Encoding.ASCII.GetBytes("%PDF-1.4\n" + string.Concat(Enumerable.Range(0, 12000).Select(i => $"{i} 0 obj << /N {i} >> endobj\n")) + "%%EOF\n");
        new Random(2).NextBytes(text.AsSpan(0, 65536));
        File.WriteAllBytes(dir["a.pdf"], [.. text, .. Fs.Bytes(256, 3)]);
        using var src = new AldeRex.Disk.ImageFileSource(dir["a.pdf"]);

        var map = EncryptionMapper.Build(src, Formats.ForExtension("pdf"));
        Assert.Equal((EncryptionScope.Head, 65536L, (long?)256, false), (map.Scope, map.HeadBytes, map.TrailerBytes, map.MagicIntact));
        Assert.Equal(text.Length, map.Size);
        Assert.StartsWith("head 65536 B", map.Describe());
    }

    [Fact]
    public void The_shipped_intelligence_loads()
    {
        using var dir = new TempDir();
        var db = new IntelDb(IntelDb.DefaultBuiltIn, dir.Path);
        Assert.Empty(db.LoadErrors);
        Assert.True(db.Families.Count >= 5);
        Assert.Equal(40, db.Scoring.W("extension"));
        Assert.Contains(db.Families, f => f.Extensions.Any(e => e.Matches(".locky")));
    }
}

public class YaraTests
{
    internal const string Rule = """
        rule xyz_note {
          meta:
            malware_association = "xyzlock"
            severity_level = "high"
            attack_type = "note"
            description_ar = "ransom note"
          strings:
            $a = "YOUR FILES ARE ENCRYPTED"
            $b = "xyzlock" nocase
          condition:
            any of them
        }
        """;

    [Fact]
    public void A_rule_hits_the_note_and_not_a_clean_file_with_its_metadata()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir["rules.yar"], Rule);
        File.WriteAllText(dir["note.txt"], "Hello. YOUR FILES ARE ENCRYPTED by XyzLock.");
        File.WriteAllText(dir["clean.txt"], "Nothing to see.");
        using var yara = new YaraEngine([dir["rules.yar"]]);
        Assert.Empty(yara.CompileErrors);

        var hit = Assert.Single(yara.Scan(dir["note.txt"]));
        Assert.Equal(("xyz_note", "xyzlock", "high", "note", "ransom note"), (hit.Rule, hit.Family, hit.Kind, hit.Variant, hit.Description));
        Assert.Equal(new[] { "$a", "$b" }, hit.Strings.Order());
        Assert.Empty(yara.Scan(dir["clean.txt"]));

        // A rule of unknown severity takes the severity of the text it matched.
        File.WriteAllText(dir["unknown.yar"], "rule shadows { meta: severity_level = \"unknown\" strings: $s = \"vssadmin delete shadows\" condition: $s }");
        File.WriteAllText(dir["wipe.bat"], "vssadmin delete shadows /all /quiet");
        using var unknown = new YaraEngine([dir["unknown.yar"]]);
        var inferred = Assert.Single(unknown.Scan(dir["wipe.bat"]));
        Assert.Equal(("shadows", "confirmed_malicious"), (inferred.Rule, inferred.Kind));
    }

    [Fact]
    public void A_broken_rule_is_refused_and_a_good_one_is_kept_for_the_next_scan()
    {
        using var dir = new TempDir();
        Assert.ThrowsAny<Exception>(() => YaraEngine.Check("rule broken { condition: nonsense and }"));
        using (var bad = new YaraEngine([WriteRule(dir["bad.yar"], "rule broken { condition: }")]))
            Assert.NotEmpty(bad.CompileErrors);

        var intel = new IntelDb(dir["builtin"], dir["user"]);
        Assert.ThrowsAny<Exception>(() => intel.SaveCustomRule("broken", "rule x { strings: $a = condition: $a }"));
        Assert.Empty(intel.RuleFiles);
        intel.SaveCustomRule("my rule", Rule);
        Assert.EndsWith("my_rule.yar", Assert.Single(intel.RuleFiles));

        File.WriteAllText(dir["note.txt"], "YOUR FILES ARE ENCRYPTED");
        using var yara = new YaraEngine(intel.RuleFiles);
        Assert.Equal("xyz_note", Assert.Single(yara.Scan(dir["note.txt"])).Rule);
    }

    private static string WriteRule(string path, string text)
    {
        File.WriteAllText(path, text);
        return path;
    }
}

public class ReportTests(RansomCaseFixture fx) : IClassFixture<RansomCaseFixture>
{
    [Fact]
    public void WriteAll_writes_html_json_csv_and_a_pdf_holding_the_case_and_the_verdict()
    {
        var html = AldeRex.Ransomware.Reports.WriteAll(fx.Case, fx.Result, new ReportBrand("Product", "1.0", "Contoso", "", "", "", ""));
        var stem = html[..^".html".Length];
        foreach (var ext in new[] { ".html", ".json", ".csv", ".pdf" }) Assert.True(File.Exists(stem + ext), ext);
        Assert.False(File.Exists(stem + ".pdf-error.txt"));
        Assert.Contains("XyzLock", File.ReadAllText(html));
        // Every table is closed, so no section is pulled in front of the database's table.
        Assert.Equal(Regex.Count(File.ReadAllText(html), "<table"), Regex.Count(File.ReadAllText(html), "</table>"));

        var text = Tool.Run("pdftotext", stem + ".pdf", "-");
        Assert.Contains(fx.Case.Id, text);
        Assert.Contains("XyzLock", text);
        Assert.Contains("Семейство", text);
    }
}
