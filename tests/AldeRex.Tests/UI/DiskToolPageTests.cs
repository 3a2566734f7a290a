using System.Buffers.Binary;
using AldeRex.Core;
using AldeRex.Disk;
using AldeRex.Imaging;
using AldeRex.Licensing;
using AldeRex.Raid;
using AldeRex.Tests.Disk;
using AldeRex.Tests.FileSystems;
using AldeRex.Tests.Imaging;
using AldeRex.Tests.Raid;
using AldeRex.UI.ViewModels;

namespace AldeRex.Tests.UI;

public class VirtualDiskPageTests
{
    /// <summary>A FAT image as a dynamic VHD (parent.vhd) with a differencing child over it.</summary>
    private static void Disks(TempDir dir)
    {
        Tool.Run("truncate", "-s", "8M", dir["fat.img"]);
        Tool.Run("mkfs.vfat", dir["fat.img"]);
        Tool.Run("qemu-img", "convert", "-f", "raw", "-O", "vpc", "-o", "subformat=fixed", dir["fat.img"], dir["disks/parent.vhd"]);
        var footer = File.ReadAllBytes(dir["disks/parent.vhd"])[^512..];
        ImageTests.WriteChild(dir["disks/child.vhd"], footer[68..84], (long)BinaryPrimitives.ReadUInt64BigEndian(footer.AsSpan(48)), 40, 0);
    }

    [Fact]
    public void A_chain_is_opened_inspected_used_and_its_export_refused_unlicensed()
    {
        using var p = new Program(Products.VmwareRecovery);
        Directory.CreateDirectory(p.Dir["disks"]);
        Disks(p.Dir);
        var page = p.Page<VirtualDiskViewModel>();

        page.LoadFolder(p.Dir["disks"]);
        Assert.Equal(new[] { "child.vhd", "parent.vhd" }, page.Found.Select(f => Path.GetFileName(f.Path)));
        Assert.Equal(page.Found[0], page.SelectedFound);
        Assert.Equal(new[] { "child.vhd", "parent.vhd" }, page.Chain.Select(r => r.File));
        Assert.True(page.Opened);
        Assert.Contains(page.Preview, l => l.Contains("FAT"));

        page.SaveImageCommand.Execute(null);
        Assert.Contains(LicenseManager.Explain(Feature.ImageExport), p.Ui.Messages);

        page.UseCommand.Execute(null);
        Assert.IsType<ScanViewModel>(p.Shell.Current);
        Assert.True(p.Session.Source!.Block.Length >= 8L << 20);
        Assert.Equal("FAT", AldeRex.FileSystems.FileSystemDetector.Identify(p.Session.Source.Block));
    }

    [Fact]
    public void A_vmdk_descriptor_is_saved_into_a_folder()
    {
        using var p = new Program(Products.VmwareRecovery);
        File.WriteAllBytes(p.Dir["d.img"], Fs.Bytes(1 << 20, 62));
        Tool.Run("qemu-img", "convert", "-f", "raw", "-O", "vmdk", p.Dir["d.img"], p.Dir["d.vmdk"]);
        var page = p.Page<VirtualDiskViewModel>();
        page.Load(p.Dir["d.vmdk"]);
        Assert.NotNull(page.RebuiltDescriptor);
        // A folder that can't be written to is told on the status line.
        p.Ui.Picks.Enqueue(p.Dir["gone"]);
        page.SaveDescriptorCommand.Execute(null);
        Assert.Contains(p.Dir["gone"], page.Status);
        p.Ui.Picks.Enqueue(Directory.CreateDirectory(p.Dir["out"]).FullName);
        page.SaveDescriptorCommand.Execute(null);
        Assert.Contains("createType", File.ReadAllText(Assert.Single(Directory.GetFiles(p.Dir["out"]))));
    }
}

public class RaidPageTests(NtfsVolume volume) : IClassFixture<NtfsVolume>
{
    [Fact]
    public async Task Members_are_detected_and_the_array_becomes_the_source()
    {
        using var p = new Program(Products.RaidRecovery);
        var page = p.Page<RaidViewModel>();
        var members = RaidTests.Raid5(volume.Bytes, 3);
        page.AddMember(new MemorySource(members[0]), "m0");
        page.AddMember(new MemorySource(members[2]), "m2");
        page.Missing = 1;
        await page.DetectCommand.ExecuteAsync();

        Assert.NotEmpty(page.Candidates);
        Assert.StartsWith("RAID5 3 slots (1 missing)", page.CurrentText);
        Assert.Contains(page.Preview, l => l.Contains("NTFS"));
        page.UseCommand.Execute(null);
        Assert.IsType<ScanViewModel>(p.Shell.Current);
        var array = Assert.IsType<RaidSource>(p.Session.Source!.Block);
        Assert.True(volume.Bytes.AsSpan(0, 1 << 20).SequenceEqual(array.Read(0, 1 << 20)));
    }
}

public class ClonePageTests
{
    /// <summary>The clone page with a source file (kept apart from the output folder, which must
    /// not lie beside the source) and an output folder.</summary>
    private static CloneViewModel Page(Program p, string source, bool verify)
    {
        var page = p.Page<CloneViewModel>();
        page.SourceIsFile = true;
        page.SourceFile = source;
        page.DestinationFolder = Directory.CreateDirectory(p.Dir["out"]).FullName;
        page.FileName = "copy";
        page.VerifyAfter = verify;
        return page;
    }

    [Fact]
    public async Task An_image_is_cloned_to_a_verified_vhd_with_a_report()
    {
        using var p = new Program(Products.CloneImage);
        var data = Fs.Bytes(8 << 20, 60);
        Directory.CreateDirectory(p.Dir["src"]);
        File.WriteAllBytes(p.Dir["src/source.raw"], data);
        var page = Page(p, p.Dir["src/source.raw"], verify: true);
        page.Format = page.Formats.Single(f => f.Value == ImageFormat.Compressed);
        Assert.Equal("source.raw → copy.vhd", page.Summary);
        await page.StartCommand.ExecuteAsync();

        Assert.Equal("Done", page.PassText);
        using (var copy = DiskImage.Open(p.Dir["out/copy.vhd"])) Assert.True(data.AsSpan().SequenceEqual(copy.Read(0, data.Length)));
        Assert.False(File.Exists(p.Dir["out/copy.vhd"] + ImageMapStore.Extension));
        var report = File.ReadAllText(page.ReportPath!);
        Assert.Contains("verified", report);
        Assert.Contains(Fs.Sha(data).ToLowerInvariant(), report);

        // A second run onto the finished image writes it anew.
        await page.StartCommand.ExecuteAsync();
        Assert.Equal("Done", page.PassText);
        Assert.Empty(p.Ui.Messages);
    }

    [Fact]
    public async Task A_clone_resumes_from_its_map_and_without_verify_still_reads_done()
    {
        using var p = new Program(Products.CloneImage);
        var data = Fs.Bytes(4 << 20, 61);
        Directory.CreateDirectory(p.Dir["src"]);
        File.WriteAllBytes(p.Dir["src/source.raw"], data);
        var image = Directory.CreateDirectory(p.Dir["out"]).FullName + "/copy.dd";
        // An earlier run that was stopped halfway, with the ids the page gives its map.
        using (var stop = new CancellationTokenSource())
        using (var target = new ImageFileTarget(image, ImageFormat.Raw, data.Length, false))
            Cloner.Run(new FaultySource(data, [], 2 << 20, stop), target, new CloneOptions
            {
                MapPath = image + ImageMapStore.Extension, SourceId = Path.GetFullPath(p.Dir["src/source.raw"]), DestinationId = image,
            }, null, _ => { }, stop.Token);

        var page = Page(p, p.Dir["src/source.raw"], verify: false);
        await page.StartCommand.ExecuteAsync();
        Assert.Equal("Done", page.PassText);
        Assert.Equal(data, File.ReadAllBytes(image));
        Assert.Contains("(resumed)", File.ReadAllText(page.ReportPath!));
    }

    [Fact]
    public async Task An_unlicensed_clone_stops_at_the_trial_limit()
    {
        using var p = new Program(Products.CloneImage);
        Directory.CreateDirectory(p.Dir["src"]);
        Tool.Run("truncate", "-s", (CloneViewModel.TrialLimit + (1 << 20)).ToString(), p.Dir["src/big.raw"]);
        var page = Page(p, p.Dir["src/big.raw"], verify: false);
        await page.StartCommand.ExecuteAsync();
        Assert.Equal(CloneViewModel.TrialLimit, new FileInfo(p.Dir["out/copy.dd"]).Length);
        Assert.Contains("trial", File.ReadAllText(page.ReportPath!));
    }

    [Fact]
    public void The_summary_names_the_missing_side()
    {
        using var p = new Program(Products.CloneImage);
        var page = p.Page<CloneViewModel>();
        page.SourceIsFile = true;
        page.FileName = "";
        Assert.Equal("(no source) → (no destination)", page.Summary);
    }
}

public class BitLockerPageTests
{
    [Fact]
    public void A_volume_is_found_its_key_matched_and_the_decrypted_volume_used()
    {
        using var p = new Program(Products.BitLockerRecovery);
        var rnd = new Random(8);
        var recovery = string.Join("-", Enumerable.Range(0, 8).Select(_ => (rnd.Next(0x10000) * 11).ToString("D6")));
        var plain = BitLockerTests.Write(p.Dir["bl.img"], recovery);
        Guid protector;
        using (var raw = new ImageFileSource(p.Dir["bl.img"])) protector = BitLockerVolume.Open(raw).Protectors[0].Id;
        Directory.CreateDirectory(p.Dir["keys"]);
        File.WriteAllText(p.Dir["keys/BitLocker Recovery Key.TXT"], $"BitLocker Drive Encryption recovery key\r\nIdentifier:\r\n\t{protector.ToString().ToUpperInvariant()}\r\nRecovery Key:\r\n\t{recovery}\r\n");

        var page = p.Page<BitLockerViewModel>();
        page.Open(p.Dir["bl.img"]);
        var row = Assert.Single(page.Volumes);
        Assert.Equal(protector.ToString().ToUpperInvariant()[..8], row.RecoveryKeyIds);
        Assert.False(row.IsUnlocked);

        // A wrong typed password, then the right one: the status tells of the unlock.
        page.RecoveryPassword = "1";
        page.UnlockCommand.Execute(null);
        page.RecoveryPassword = recovery;
        page.UnlockCommand.Execute(null);
        Assert.Equal((true, row.State), (row.IsUnlocked, page.Status));
        page.RecoveryPassword = "";
        page.Open(p.Dir["bl.img"]);
        row = Assert.Single(page.Volumes);

        page.FindKeys(p.Dir["keys"]);
        var key = Assert.Single(page.Keys);
        Assert.Contains(row.RecoveryKeyIds, key.Text);
        Assert.True(row.IsUnlocked);

        page.UseCommand.Execute(null);
        Assert.IsType<ScanViewModel>(p.Shell.Current);
        Assert.True(plain.AsSpan(0, 65536).SequenceEqual(p.Session.Source!.Block.Read(0, 65536)));
    }
}
