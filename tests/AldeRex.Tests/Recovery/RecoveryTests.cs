using AldeRex.Carving;
using AldeRex.Core;
using AldeRex.Disk;
using AldeRex.FileSystems;
using AldeRex.Licensing;
using AldeRex.Recovery;
using AldeRex.Reports;
using AldeRex.Tests.FileSystems;

namespace AldeRex.Tests.Recovery;

/// <summary>
/// A 64 MiB MBR disk: a FAT partition at 1 MiB holding /Docs/report.bin and /pic.png, an NTFS
/// partition at 17 MiB holding /data.bin, and in the free sectors before the first partition a
/// PNG, a JPEG and an ODT that only carving can find.
/// </summary>
public sealed class ScanDisk : IDisposable
{
    public TempDir Dir { get; } = new();
    public string Image => Dir["disk.img"];
    public byte[] Report { get; } = Fs.Bytes(30_000, 20);
    public byte[] Data { get; } = Fs.Bytes(50_000, 21);
    public byte[] Png { get; } = Samples.Png(64, 48);
    public byte[] Jpg { get; } = Samples.Jpeg(320, 200, 20_000);
    public byte[] Odt { get; } = Samples.Odt("Hello");
    public (long At, byte[] Bytes, string Ext)[] Loose => [(8 * 512, Png, ".png"), (200 * 512, Jpg, ".jpg"), (800 * 512, Odt, ".odt")];

    public ScanDisk()
    {
        Tool.Run("truncate", "-s", "64M", Image);
        Tool.Sh($"printf 'label: dos\\nstart=2048, size=32768, type=e\\nstart=34816, type=7\\n' | sfdisk -q {Image}");
        Tool.Run("mkfs.vfat", "--offset=2048", Image, "16384");
        File.WriteAllBytes(Dir["report.bin"], Report);
        File.WriteAllBytes(Dir["pic.png"], Samples.Png(40, 40));
        Tool.Run("mmd", "-i", Image + "@@1M", "::/Docs");
        Tool.Run("mcopy", "-i", Image + "@@1M", Dir["report.bin"], "::/Docs/report.bin");
        Tool.Run("mcopy", "-i", Image + "@@1M", Dir["pic.png"], "::/pic.png");

        var nt = Dir["nt.img"];
        Tool.Run("truncate", "-s", ((131072 - 34816) * 512L).ToString(), nt);
        Tool.Run("mkntfs", "-F", "-q", "-Q", "-c", "4096", "-L", "DATA", nt);
        File.WriteAllBytes(Dir["data.bin"], Data);
        Tool.Run("ntfscp", "-q", nt, Dir["data.bin"], "/data.bin");
        Tool.Run("dd", $"if={nt}", $"of={Image}", "bs=512", "seek=34816", "conv=notrunc", "status=none");
        File.Delete(nt);

        using var f = new FileStream(Image, FileMode.Open, FileAccess.Write);
        foreach (var (at, bytes, _) in Loose) { f.Position = at; f.Write(bytes); }
    }

    public void Dispose() => Dir.Dispose();
}

public class ScanTests(ScanDisk disk) : IClassFixture<ScanDisk>
{
    private static FsEntry File(VolumeResult v, string path) => Fs.Find(v.FileSystem, path);

    [Fact]
    public void Quick_scan_lists_the_fat_and_ntfs_volumes_with_their_files()
    {
        using var src = new ImageFileSource(disk.Image);
        var r = ScanEngine.Scan(src, new ScanOptions());
        Assert.Equal(new[] { ("P1", VolumeOrigin.Existing, 1L << 20), ("P2", VolumeOrigin.Existing, 34816L * 512) },
            r.Volumes.Select(v => (v.Name, v.Origin, v.Offset)));
        Assert.StartsWith("FAT", r.Volumes[0].FileSystem.Kind);
        Assert.Equal(Fs.Sha(disk.Report), Fs.Sha(Fs.Copy(r.Volumes[0].FileSystem, File(r.Volumes[0], "/Docs/report.bin")).Content));
        Assert.Equal(("NTFS", "DATA"), (r.Volumes[1].FileSystem.Kind, r.Volumes[1].FileSystem.Label));
        Assert.Equal(Fs.Sha(disk.Data), Fs.Sha(Fs.Copy(r.Volumes[1].FileSystem, File(r.Volumes[1], "/data.bin")).Content));
        Assert.Empty(r.Carved);
    }

    [Fact]
    public void Deep_scan_carves_loose_files_to_their_exact_length_and_leaves_out_those_a_volume_holds()
    {
        using var src = new ImageFileSource(disk.Image);
        var r = ScanEngine.Scan(src, new ScanOptions { Deep = true });
        Assert.Equal(disk.Loose.Select(l => (l.At, (long)l.Bytes.Length, l.Ext)),
            r.Carved.Select(c => (c.Media.Offset, c.Media.Length, c.Media.Extension)).OrderBy(c => c.Offset));
        var png = r.Carved.Single(c => c.Media.Extension == ".png");
        Assert.Equal(("Photos", "64×48"), (png.Media.Category, png.Media.Resolution));
        Assert.Equal("Documents", r.Carved.Single(c => c.Media.Extension == ".odt").Media.Category);
        Assert.StartsWith("photo_", png.Name);

        // Only the ticked categories are carved.
        var photos = new ScanOptions { Deep = true };
        photos.CarveCategories.Add("Documents");
        Assert.Equal(".odt", Assert.Single(ScanEngine.Scan(src, photos).Carved).Media.Extension);
    }

    [Fact]
    public void With_the_partition_table_wiped_the_lost_volumes_are_found()
    {
        var copy = disk.Dir["wiped.img"];
        System.IO.File.Copy(disk.Image, copy, true);
        using (var f = new FileStream(copy, FileMode.Open, FileAccess.Write)) { f.Position = 446; f.Write(new byte[64]); }
        using var src = new ImageFileSource(copy);
        var r = ScanEngine.Scan(src, new ScanOptions());
        Assert.Equal(new[] { (1L << 20, VolumeOrigin.LostPartition), (34816L * 512, VolumeOrigin.LostPartition) },
            r.Volumes.Select(v => (v.Offset, v.Origin)).OrderBy(v => v.Item1));
        Assert.Contains(r.AllFiles, f => f.Name == "data.bin");
        Assert.Contains(r.AllFiles, f => f.Name == "report.bin");
    }

    [Fact]
    public void Saving_writes_files_and_carved_files_with_their_hashes_and_a_log_and_never_overwrites()
    {
        using var src = new ImageFileSource(disk.Image);
        var r = ScanEngine.Scan(src, new ScanOptions { Deep = true });
        var fat = r.Volumes[0];
        var files = new[] { (fat.FileSystem, File(fat, "/Docs/report.bin"), "P1\\Docs") };
        var carved = r.Carved.Select(c => ((IBlockSource)src, c)).ToList();
        using var dest = new TempDir();

        var first = FileSaver.Save(files, carved, dest.Path);
        var second = FileSaver.Save(files, carved, dest.Path);

        var report = Path.Combine(dest.Path, "P1", "Docs", "report.bin");
        Assert.Equal(Fs.Sha(disk.Report), Fs.Sha(System.IO.File.ReadAllBytes(report)));
        Assert.Equal(Fs.Sha(disk.Report), Fs.Sha(System.IO.File.ReadAllBytes(Path.Combine(dest.Path, "P1", "Docs", "report (2).bin"))));
        foreach (var c in r.Carved)
        {
            var saved = Path.Combine(dest.Path, "按文件整段找到", c.Media.Category, c.Name);
            Assert.Equal(disk.Loose.Single(l => l.At == c.Media.Offset).Bytes, System.IO.File.ReadAllBytes(saved));
        }
        Assert.Equal((4, 0, 0), (first.Saved, first.Partial, first.Failed));
        Assert.All(first.Items, i => Assert.Equal("Complete", i.Status));
        Assert.Equal(Fs.Sha(disk.Report).ToLowerInvariant(), first.Items[0].Sha256);
        Assert.Equal(4, second.Saved);
        var log = System.IO.File.ReadAllLines(Directory.GetFiles(dest.Path, "*.csv")[0]);
        Assert.Equal(5, log.Length);
        Assert.Contains(log, l => l.Contains("report (2).bin") && l.Contains(first.Items[0].Sha256) && l.EndsWith(",Complete"));
    }

    [Fact]
    public void The_case_report_shows_the_counts_and_the_licence_edition()
    {
        using var src = new ImageFileSource(disk.Image);
        var r = ScanEngine.Scan(src, new ScanOptions { Deep = true });
        using var dir = new TempDir();
        var c = CaseFolder.Open(dir.Path, "ADR-1");
        c.Info.CustomerName = "Ada <Lovelace>";
        var path = Path.Combine(c.Reports, "report.html");
        RecoveryReport.Write(path, c, r, "disk.img", null, new LicenseManager(dir["lic"]).Status);

        var html = System.IO.File.ReadAllText(path);
        var entries = r.Volumes.Sum(v => v.FileSystem.AllEntries().Count());
        Assert.Contains($"Files and folders found</td><td class=\"\">{entries:N0} ", html);
        Assert.Contains($"Recovered from unallocated space</td><td class=\"\">{r.Carved.Count} ", html);
        Assert.Contains("(Trial)", html);
        Assert.Contains("Ada &lt;Lovelace&gt;", html);
    }

    [Fact]
    public void A_destination_in_the_image_folder_is_refused_but_a_sibling_folder_is_not()
    {
        var image = Path.Combine(disk.Dir.Path, "img", "disk.img");
        Assert.NotNull(FileSaver.CheckDestination(Path.Combine(disk.Dir.Path, "img", "out"), null, image, []));
        Assert.Null(FileSaver.CheckDestination(Path.Combine(disk.Dir.Path, "img2"), null, image, []));
    }
}

public class FormattedNtfsTests
{
    [Fact]
    public void A_quick_format_over_an_ntfs_volume_leaves_its_later_records_to_be_rebuilt()
    {
        using var dir = new TempDir();
        var img = dir["fmt.img"];
        Tool.Run("truncate", "-s", "24M", img);
        Tool.Run("mkntfs", "-F", "-q", "-Q", "-c", "4096", img);
        var files = Enumerable.Range(0, 90).Select(i => Fs.Bytes(3000 + i * 10, 100 + i)).ToList();
        for (var i = 0; i < files.Count; i++)
        {
            File.WriteAllBytes(dir[$"f{i}"], files[i]);
            Tool.Run("ntfscp", "-q", img, dir[$"f{i}"], $"/old{i:00}.bin");
        }
        Tool.Run("mkntfs", "-F", "-q", "-Q", "-c", "4096", "-L", "NEW", img);

        using var src = new ImageFileSource(img);
        var r = ScanEngine.Scan(src, new ScanOptions { Deep = true, CarveFiles = false });
        var live = Assert.Single(r.Volumes, v => v.Origin == VolumeOrigin.Existing);
        Assert.DoesNotContain(live.FileSystem.AllEntries(), e => e.Name.StartsWith("old"));
        var rebuilt = Assert.Single(r.Volumes, v => v.Origin == VolumeOrigin.FormattedRecords);
        var found = rebuilt.FileSystem.AllEntries().Where(e => e.Name.StartsWith("old")).ToList();
        Assert.True(found.Count >= 8, $"{found.Count} old files");
        Assert.All(found, e =>
        {
            Assert.True(e.Deleted);
            Assert.Equal(Fs.Sha(files[int.Parse(e.Name[3..5])]), Fs.Sha(Fs.Copy(rebuilt.FileSystem, e).Content));
        });
    }
}
