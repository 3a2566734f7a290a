/*
 * Scans a SQL Server data file page by page and builds a damage report for it. Analyze reads the
 * file in batches and checks each page with EncryptionMapper.ValidSqlPage. Valid pages are tallied
 * by type, and page 9 supplies the boot record. Failing pages are tallied as zero, random or other
 * by Randomness.Measure. Runs of random pages and damaged well-known system pages are collected
 * along the way. Verdict then turns the totals into evidence lines and a SqlDamage class. Compare
 * sets two finished reports side by side and can also re-read the first 64 pages of both files.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AldeRex.Ransomware;

/// <summary>
/// Microsoft SQL Server .mdf/.ndf data-file analysis. Pages are fixed 8192 bytes; page 9 holds
/// the boot record (name, version, compatibility); allocation bitmaps (PFS/GAM/SGAM) track which
/// pages are in use; any page that fails validation is classified as zeroed, encrypted or other damage.
/// </summary>
public static class SqlAnalysis
{
    /// <summary>
    /// Every offset here is a page number times this size, so a file whose length is not a multiple
    /// of it leaves a remainder that Analyze reports as footer bytes.
    /// </summary>
    public const int PageSize = 8192;

    /// <summary>
    /// Maps the page-type byte (offset 1 of the header) to display text; any unlisted byte gets a
    /// fallback text with the number appended, e.g. 5 yields the fallback text followed by "5".
    /// </summary>
    public static string PageTypeName(byte t) => t switch
    {
        1 => LangWords.lw.je(), 2 => LangWords.lw.jF(), 3 => LangWords.lw.jf(), 4 => LangWords.lw.jG(), 6 => LangWords.lw.jg(), 7 => LangWords.lw.jH(), 8 => LangWords.lw.jh(), 9 => LangWords.lw.jI(), 10 => LangWords.lw.ji(),
        11 => LangWords.lw.jJ(), 13 => LangWords.lw.jj(), 15 => LangWords.lw.jK(), 16 => LangWords.lw.jk(),17 => LangWords.lw.jL(), 18 => LangWords.lw.jl(), 19 => LangWords.lw.jM(), 20 => LangWords.lw.jm(), _ => LangWords.lw.jN() + t
    };

    /// <summary>
    /// Known version numbers share text in groups such as 611/612; any other value up to 957 gets a
    /// prefix plus the number, and values above 957 get a single fixed text.
    /// </summary>
    public static string VersionName(int v) => v switch
    {
        539 => LangWords.lw.jn(),
        611 or 612 => LangWords.lw.jO(),
        655 => LangWords.lw.jo(),
        660 or 661 => LangWords.lw.jP(),
        706 => LangWords.lw.jp(),
        782 => LangWords.lw.jQ(),
        852 => LangWords.lw.jq(),
        868 or 869 => LangWords.lw.jR(),
        895 or 902 or 904 => LangWords.lw.jr(),
        950 or 957 => LangWords.lw.jS(),
        _ when v <= 957 => $"{LangWords.lw.js()}{v}",
        _ => LangWords.lw.jT()
    };

    /// <summary>
    /// Names the system role of a page by its number. Pages 0, 2 and 3 and multiples of 8088 reuse
    /// the PageTypeName texts for types 15, 8, 9 and 11. The 8088 and 511232 checks repeat that
    /// pattern through large files, so page 511234 (511232 + 2) gets the same role as page 2. Any
    /// other page gets the default text, which Analyze's length check treats as "no role".
    /// </summary>
    static string CriticalRole(long page) => page switch
    {
        0 => LangWords.lw.jK(),
        1 => LangWords.lw.jt(),
        2 => LangWords.lw.jh(),
        3 => LangWords.lw.jI(),
        6 => LangWords.lw.jU(),
        7 => LangWords.lw.ju(),
        9 => LangWords.lw.jV(),
        _ when page % 8088 == 0 => LangWords.lw.jJ(),
        _ when page % 511232 == 2 => LangWords.lw.jh(),
        _ when page % 511232 == 3 => LangWords.lw.jI(),
        _ => LangWords.lw.A()
    };

    /// <summary>
    /// Parses the boot page. If the page fails the checks, every field is set to a placeholder, so
    /// callers test Valid before using any of them.
    /// </summary>
    public static SqlBootPage ReadBoot(ReadOnlySpan<byte> page)
    {
        // Requires a 512-byte minimum, header byte 0 equal to 1, page type 13, and the 32-bit page
        // id at offset 32 equal to 9; without these, a random page could yield a garbage name.
        if (page.Length < 512 || page[0] != 1 || page[1] != 13 || BinaryPrimitives.ReadUInt32LittleEndian(page[32..]) != 9) return new(false, 0, LangWords.lw.A(), LangWords.lw.A(), 0, 0);
        // The version is a little-endian 16-bit value at offset 100, and VersionName turns it into
        // text.
        int version = BinaryPrimitives.ReadUInt16LittleEndian(page[100..]);
        var name = new StringBuilder();
        // Reads the name as UTF-16 code units from offset 148 up to 404, so it holds at most 128
        // characters.
        for (int o = 148; o + 1 < 404; o += 2)
        {
            var c = (char)BinaryPrimitives.ReadUInt16LittleEndian(page[o..]);
            // Stops at the first character outside letters, digits and the listed punctuation;
            // this ends the name at padding or damage without needing a stored length.
            if (!char.IsLetterOrDigit(c) && c is not (' ' or '#' or '$' or '-' or '.' or '@' or '_')) break;
            name.Append(c);
        }
        // The two trailing values are 16-bit fields at offsets 408 and 410; Verdict prints the
        // last one as the compatibility level.
        return new(true, version, VersionName(version), name.ToString().TrimEnd(), BinaryPrimitives.ReadUInt16LittleEndian(page[408..]), BinaryPrimitives.ReadUInt16LittleEndian(page[410..]));
    }

    /// <summary>
    /// Reads the file once from start to end. Progress is reported as a fraction from 0 to 1 after
    /// each batch. Cancellation is checked between batches and marks the report Stopped, and the
    /// report built so far is still returned.
    /// </summary>
    public static SqlFileReport Analyze(string path, IProgress<double> progress = null, CancellationToken ct = default)
    {
        // FileShare.ReadWrite lets the scan open a file that another process still holds open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan);
        // FooterBytes is the remainder past the last whole page; those bytes are never classified.
        var r = new SqlFileReport { Path = path, Size = fs.Length, FooterBytes = fs.Length % PageSize };
        long pages = fs.Length / PageSize; r.Pages = pages;
        // 1024 pages × 8192 bytes = an 8 MiB buffer, which is reused for every batch.
        const int BatchPages = 1024;
        var buf = new byte[BatchPages * PageSize];
        // Holds the first page of the current run of encrypted pages, or -1 when no run is open;
        // it carries across batch boundaries.
        long runStart = -1;
        for (long start = 0; start < pages; start += BatchPages)
        {
            if (ct.IsCancellationRequested) { r.Stopped = true; break; }
            int n = (int)Math.Min(BatchPages, pages - start);
            fs.Position = start * PageSize;
            // ReadExactly throws if the file is shorter than the page count taken at open time.
            fs.ReadExactly(buf.AsSpan(0, n * PageSize));
            for (int i = 0; i < n; i++)
            {
                long page = start + i;
                var p = buf.AsSpan(i * PageSize, PageSize);
                string state;
                if (EncryptionMapper.ValidSqlPage(p, page))
                {
                    r.Valid++;
                    state = LangWords.lw.jv();
                    // Counts pages per type name, so unknown types that get the same fallback text
                    // but differ by number are still kept apart.
                    string pageType = PageTypeName(p[1]); r.PageTypes[pageType] = r.PageTypes.TryGetValue(pageType, out var c) ? c + 1 : 1;
                    if (p[1] is 1 or 2) // data/index pages: allocation-unit coverage
                    {
                        // Only data and index pages are counted for allocation-unit coverage. The
                        // 32-bit value at offset 24 and the 16-bit value at offset 6 are read from
                        // the page header.
                        long aui = BinaryPrimitives.ReadInt32LittleEndian(p[24..]), type = BinaryPrimitives.ReadUInt16LittleEndian(p[6..]);
                        // Packs both values into one key: type in bits 48 and up, the low 32 bits
                        // of the unit id in bits 16–47. Collection stops at one million entries.
                        if (r.AllocationUnits.Count < 1_000_000) r.AllocationUnits.Add((type << 48) | ((aui & 0xFFFFFFFF) << 16));
                    }
                    // The boot record is taken only when page 9 is itself valid; otherwise the
                    // fallback at the end fills it in.
                    if (page == 9) r.Boot = ReadBoot(p);
                    // The file header counts as valid only if page 0 passes validation and has
                    // type 15; when page 0 fails, the flag stays at its initial value.
                    if (page == 0) r.FileHeaderValid = p[1] == 0x0F;
                }
                else
                {
                    // Only invalid pages are measured. The page's absolute file offset is passed
                    // along with its bytes.
                    var st = Randomness.Measure(p, page * PageSize);
                    if (st.Kind == BlockKind.Zero) { r.Zero++; state = LangWords.lw.jW(); }
                    else if (st.Kind == BlockKind.Random) { r.Encrypted++; state = LangWords.lw.jw(); }
                    else { r.Other++; state = LangWords.lw.jX(); }
                }
                // A run tracks only pages classed as encrypted; a zero or other page ends a run
                // just as a valid page does.
                bool full = state == LangWords.lw.jw();
                if (full && runStart < 0) runStart = page;
                // Closing a run stores its start and length, so pages 40–42 encrypted followed by
                // a valid page 43 store (40, 3). Stored runs are capped at 100,000.
                if (!full && runStart >= 0) { if (r.EncryptedRuns.Count < 100_000) r.EncryptedRuns.Add((runStart, page - runStart)); runStart = -1; }
                string critical = CriticalRole(page);
                // System pages are always listed within the first 64 pages. Beyond that they are
                // listed only when they are not valid, which keeps the 200-entry list for damage
                // in large files.
                if (critical.Length > 0 && (page < 64 || state != LangWords.lw.jv()))
                    if (r.Critical.Count < 200) r.Critical.Add(new(page, critical, state));
            }
            // Math.Max keeps an empty file from dividing by zero.
            progress?.Report((start + n) / (double)Math.Max(1, pages));
        }
        // Closes a run that reaches the last page.
        if (runStart >= 0) r.EncryptedRuns.Add((runStart, pages - runStart));
        // Ensures Verdict and Compare always see a boot record, valid or not.
        r.Boot ??= new(false, 0, LangWords.lw.A(), LangWords.lw.A(), 0, 0);
        Verdict(r);
        return r;
    }

    /// <summary>
    /// Builds the evidence lines and then picks the damage class; the order of the checks sets the
    /// priority.
    /// </summary>
    static void Verdict(SqlFileReport r)
    {
        // Fraction of pages classed as encrypted, or 0 for a file with no whole pages.
        double enc = r.Pages == 0 ? 0 : r.Encrypted / (double)r.Pages;
        bool headerDamaged = !r.FileHeaderValid || !r.Boot.Valid;
        // Pages 0 and 9 are left out because headerDamaged already covers them; only pages 1–63
        // with a role and a non-valid state count.
        bool criticalDamaged = r.Critical.Any(b => b.Page is > 0 and < 64 && b.Page != 9 && b.State != LangWords.lw.jv());
        if (r.FooterBytes > 0) r.Evidence.Add($"{r.FooterBytes.ToString(LangWords.lw.aH())}{LangWords.lw.jx()}");
        if (r.Boot.Valid) r.Evidence.Add($"{LangWords.lw.jY()}{r.Boot.Name}{LangWords.lw.jy()}{r.Boot.VersionName}{LangWords.lw.ij()}{r.Boot.Version}{LangWords.lw.jZ()}{r.Boot.Compatibility}{LangWords.lw.ad()}");
        else r.Evidence.Add(LangWords.lw.jz());
        if (!r.FileHeaderValid) r.Evidence.Add(LangWords.lw.KA());
        r.Evidence.Add($"{r.Valid.ToString(LangWords.lw.aH())}{LangWords.lw.Ka()}{r.Encrypted.ToString(LangWords.lw.aH())}{LangWords.lw.KB()}{r.Zero.ToString(LangWords.lw.aH())}{LangWords.lw.Kb()}{r.Other.ToString(LangWords.lw.aH())}{LangWords.lw.KC()}{r.Pages.ToString(LangWords.lw.aH())}{LangWords.lw.ad()}");
        if (r.EncryptedRuns.Count > 0)
        {
            var runs = r.EncryptedRuns.Select(x => x.Length).ToList();
            // Flags an every-other-page pattern. It needs at least 8 runs, at least 80% of them
            // one page long, and at least 80% of the gaps between run starts equal to 2. For
            // example, runs at 10, 12, 14 … 24, each of length 1, meet all three tests.
            if (r.EncryptedRuns.Count >= 8 && runs.Count(x => x == 1) >= runs.Count * 0.8 && r.EncryptedRuns.Zip(r.EncryptedRuns.Skip(1), (a, b) => b.Page - a.Page).Count(x => x == 2) >= (r.EncryptedRuns.Count - 1) * 0.8)
                r.Evidence.Add(LangWords.lw.Kc());
            var first = r.EncryptedRuns[0]; var last = r.EncryptedRuns[^1];
            // A single run is described by its start and length. Several runs are described by the
            // first start, the last page of the last run and the run count.
            r.Evidence.Add($"{LangWords.lw.KD()}{first.Page.ToString(LangWords.lw.aH())}{(r.EncryptedRuns.Count <= 1 ? $"{LangWords.lw.M()}{first.Length.ToString(LangWords.lw.aH())}{LangWords.lw.Kd()}" : $"{LangWords.lw.KE()}{(last.Page + last.Length - 1).ToString(LangWords.lw.aH())}{LangWords.lw.Ke()}{r.EncryptedRuns.Count.ToString(LangWords.lw.aH())}{LangWords.lw.KF()}")}{LangWords.lw.ad()}");
        }
        r.Damage = SqlDamage.Unknown;
        // The threshold for "other" damage is the larger of 64 and 0.5% of the pages. For example,
        // 100,000 pages gives 500, while 10,000 pages gives 64.
        if (enc > 0.95) r.Damage = SqlDamage.FullyEncrypted;
        else if (r.Encrypted > 0 && r.Other > Math.Max(64, r.Pages / 200)) r.Damage = SqlDamage.Mixed;
        else if (r.Encrypted > 0) r.Damage = headerDamaged || criticalDamaged ? SqlDamage.EncryptedTables : SqlDamage.HeaderRecoverableData;
        else if (headerDamaged && r.Other <= 2) r.Damage = SqlDamage.HeaderRecoverable;
        else if (criticalDamaged) r.Damage = SqlDamage.EncryptedTables;
        else if (r.Other > Math.Max(64, r.Pages / 200)) r.Damage = SqlDamage.FormatLoss;
        // Adds an extra evidence line when encryption comes with header or system-page damage,
        // whichever damage class was chosen.
        if (r.Encrypted > 0 && (headerDamaged || criticalDamaged)) r.Evidence.Add(LangWords.lw.Kf());
    }

    /// <summary>Compare a damaged file against a clean reference (backup/replica).</summary>
    public static SqlComparison Compare(SqlFileReport damaged, SqlFileReport reference,
        string damagedPath = null, string referencePath = null)
    {
        var c = new SqlComparison();
        // Boot-level comparison needs a valid boot record on both sides; if only the reference has
        // one, its name and version are still reported.
        if (damaged.Boot?.Valid == true && reference.Boot?.Valid == true)
        {
            c.SameVersion = damaged.Boot.Version == reference.Boot.Version;
            c.Findings.Add(c.SameVersion ? $"{LangWords.lw.KH()}{reference.Boot.VersionName}{LangWords.lw.BU()}" : $"{LangWords.lw.KG()}{damaged.Boot.VersionName}{LangWords.lw.Kg()}{reference.Boot.VersionName}{LangWords.lw.ad()}");
            c.Findings.Add(damaged.Boot.Name.Equals(reference.Boot.Name, StringComparison.OrdinalIgnoreCase) ? $"{LangWords.lw.KJ()}{reference.Boot.Name}{LangWords.lw.Kj()}" : $"{LangWords.lw.Kh()}{damaged.Boot.Name}{LangWords.lw.KI()}{reference.Boot.Name}{LangWords.lw.Ki()}");
        }
        else if (reference.Boot?.Valid == true)
            c.Findings.Add($"{LangWords.lw.KK()}{reference.Boot.Name}{LangWords.lw.jy()}{reference.Boot.VersionName}{LangWords.lw.ad()}");
        if (damagedPath != null && referencePath != null)
        {
            using var damagedFile = new FileStream(damagedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var referenceFile = new FileStream(referencePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var damagedPage = new byte[PageSize]; var referencePage = new byte[PageSize];
            // Compares at most the first 64 pages, limited by the shorter of the two files.
            for (long p = 0; p < Math.Min(64, Math.Min(damaged.Pages, reference.Pages)); p++) // critical region only
            {
                damagedFile.Position = referenceFile.Position = p * PageSize; damagedFile.ReadExactly(damagedPage); referenceFile.ReadExactly(referencePage);
                // Only pages valid in the reference and invalid in the damaged file count as lost,
                // and each is labelled with the reference page's type.
                if (EncryptionMapper.ValidSqlPage(referencePage, p) && !EncryptionMapper.ValidSqlPage(damagedPage, p))
                {
                    // The damaged page is measured with offset 0 here, whereas Analyze passes the
                    // file offset.
                    var stats = Randomness.Measure(damagedPage, 0);
                    c.LostSystemPages.Add((p, PageTypeName(referencePage[1]), stats.Kind == BlockKind.Random ? LangWords.lw.jw() : stats.Kind == BlockKind.Zero ? LangWords.lw.jW() : LangWords.lw.jX()));
                }
            }
            if (c.LostSystemPages.Count > 0) c.Findings.Add(c.LostSystemPages.Count + LangWords.lw.Kk() + string.Join(LangWords.lw.m(), c.LostSystemPages.Take(12).Select(x => $"{LangWords.lw.Lh()}{x.Page}{LangWords.lw.M()}{x.Type}{LangWords.lw.m()}{x.State}{LangWords.lw.N()}"))
                + (c.LostSystemPages.Count > 12 ? LangWords.lw.KL() : LangWords.lw.A()) + LangWords.lw.ad());
        }
        if (reference.AllocationUnits.Count > 0)
        {
            // Counts damaged-file entries that also appear in the reference; the ratio divides by
            // the reference count and is only computed when that count is non-zero.
            int shared = damaged.AllocationUnits.Count(reference.AllocationUnits.Contains);
            c.SharedAllocationUnits = shared / (double)reference.AllocationUnits.Count;
            c.Findings.Add($"{shared.ToString(LangWords.lw.aH())}{LangWords.lw.Kl()}{reference.AllocationUnits.Count.ToString(LangWords.lw.aH())}{LangWords.lw.KM()}{c.SharedAllocationUnits.ToString(LangWords.lw.Bf())}{LangWords.lw.BU()}");
        }
        return c;
    }
}
