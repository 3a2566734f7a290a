using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using AldeRex.Disk;
using AldeRex.FileSystems;

namespace AldeRex.Tests.FileSystems;

internal static class Fs
{
    public static byte[] Bytes(int size, int seed)
    {
        var b = new byte[size];
        new Random(seed).NextBytes(b);
        return b;
    }

    public static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b));

    /// <summary>The content as the reader copies it, and the count of bytes it could not read.</summary>
    public static (byte[] Content, long Unreadable) Copy(IFileSystem fs, FsEntry e)
    {
        using var ms = new MemoryStream();
        var unreadable = fs.CopyContent(e, ms);
        return (ms.ToArray(), unreadable);
    }

    public static FsEntry Find(IFileSystem fs, string path) => fs.AllEntries().Single(e => e.Path == path);
}

public class FatTests
{
    [Fact]
    public void Fat16_lists_long_names_folders_and_a_deleted_file_with_its_content()
    {
        using var dir = new TempDir();
        var img = dir["fat.img"];
        var big = Fs.Bytes(150_000, 1);
        File.WriteAllBytes(dir["a.bin"], big);
        File.WriteAllText(dir["small.txt"], "keep me\n");
        Tool.Run("truncate", "-s", "16M", img);
        Tool.Run("mkfs.vfat", "-F", "16", "-n", "TESTVOL", img);
        Tool.Run("mmd", "-i", img, "::/Docs");
        Tool.Run("mcopy", "-i", img, dir["a.bin"], "::/Docs/Long File Name.bin");
        Tool.Run("mcopy", "-i", img, dir["small.txt"], "::/keep.txt");
        Tool.Run("mdel", "-i", img, "::/Docs/Long File Name.bin");

        using var vol = new ImageFileSource(img);
        Assert.Equal("FAT", FileSystemDetector.Identify(vol));
        var fs = FileSystemDetector.Open(vol);
        Assert.Equal(("FAT16", "TESTVOL"), (fs.Kind, fs.Label));
        var keep = Fs.Find(fs, "/keep.txt");
        Assert.False(keep.Deleted);
        Assert.Equal("keep me\n", Encoding.ASCII.GetString(Fs.Copy(fs, keep).Content));
        Assert.True(Fs.Find(fs, "/Docs").IsDirectory);
        var gone = Fs.Find(fs, "/Docs/Long File Name.bin");
        Assert.True(gone.Deleted);
        Assert.Equal(RecoveryChance.Good, gone.Chance);
        var (content, unreadable) = Fs.Copy(fs, gone);
        Assert.Equal((Fs.Sha(big), 0L), (Fs.Sha(content), unreadable));
    }

    [Fact]
    public void Fat32_labelled_only_in_its_root_directory_shows_that_label()
    {
        using var dir = new TempDir();
        var img = dir["f32.img"];
        var data = Fs.Bytes(40_000, 2);
        File.WriteAllBytes(dir["d.bin"], data);
        Tool.Run("truncate", "-s", "40M", img);
        Tool.Run("mkfs.vfat", "-F", "32", "-s", "1", img);
        Tool.Run("mmd", "-i", img, "::/Sub");
        Tool.Run("mcopy", "-i", img, dir["d.bin"], "::/Sub/A rather long name.bin");
        Tool.Run("mlabel", "-i", img, "::ROOTLBL");
        using (var f = File.OpenWrite(img)) { f.Position = 71; f.Write("NO NAME    "u8); } // the boot sector keeps no label

        using var vol = new ImageFileSource(img);
        var fs = FileSystemDetector.Open(vol);
        Assert.Equal(("FAT32", "ROOTLBL"), (fs.Kind, fs.Label));
        Assert.Equal(Fs.Sha(data), Fs.Sha(Fs.Copy(fs, Fs.Find(fs, "/Sub/A rather long name.bin")).Content));
    }

    [Fact]
    public void A_file_cut_off_by_the_end_of_a_truncated_image_keeps_what_is_there()
    {
        using var dir = new TempDir();
        var img = dir["fat.img"];
        var data = Fs.Bytes(64_000, 3);
        File.WriteAllBytes(dir["d.bin"], data);
        Tool.Run("truncate", "-s", "16M", img);
        Tool.Run("mkfs.vfat", "-F", "16", img);
        Tool.Run("mcopy", "-i", img, dir["d.bin"], "::/d.bin");
        FsEntry entry;
        using (var whole = new ImageFileSource(img)) entry = Fs.Find(FileSystemDetector.Open(whole), "/d.bin");
        // The image ends 1000 bytes into the file's last run.
        var kept = (int)entry.Extents[..^1].Sum(x => x.Length) + 1000;
        using var cut = new SubSource(new ImageFileSource(img), 0, entry.Extents[^1].Offset + 1000);
        var fs = FileSystemDetector.Open(cut);
        var (content, unreadable) = Fs.Copy(fs, Fs.Find(fs, "/d.bin"));
        Assert.True(data.AsSpan(0, kept).SequenceEqual(content.AsSpan(0, kept)));
        Assert.Equal(data.Length - kept, unreadable);
        Assert.All(content[kept..], b => Assert.Equal(0, b));
    }
}

public class ExFatTests
{
    /// <summary>Writes a file entry set (File, Stream extension, File name) into the root directory
    /// and its data into contiguous clusters, marking in the allocation bitmap the clusters given.</summary>
    private sealed class ExFatWriter(string img)
    {
        private readonly byte[] disk = File.ReadAllBytes(img);
        private int Bps => 1 << disk[108];
        private long ClusterSize => (long)Bps << disk[109];
        private long Cl(long c) => BinaryPrimitives.ReadUInt32LittleEndian(disk.AsSpan(88)) * (long)Bps + (c - 2) * ClusterSize;
        private long Root => Cl(BinaryPrimitives.ReadUInt32LittleEndian(disk.AsSpan(96)));
        private uint next = BinaryPrimitives.ReadUInt32LittleEndian(File.ReadAllBytes(img).AsSpan(92)) - 200;

        public void Add(string name, byte[] data, bool deleted, Func<int, bool> markUsed)
        {
            var cluster = next;
            var clusters = (int)((data.Length + ClusterSize - 1) / ClusterSize);
            next += (uint)clusters + 1;
            data.CopyTo(disk, Cl(cluster));
            var slot = Root;
            while (disk[slot] != 0) slot += 32;
            var names = (name.Length + 14) / 15;
            var set = new byte[(2 + names) * 32];
            set[0] = (byte)(deleted ? 0x05 : 0x85);
            set[1] = (byte)(1 + names);
            set[4] = 0x20;
            set[32] = (byte)(deleted ? 0x40 : 0xC0);
            set[33] = 0x03; // allocation possible, no FAT chain
            set[35] = (byte)name.Length;
            BinaryPrimitives.WriteUInt64LittleEndian(set.AsSpan(40), (ulong)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(set.AsSpan(52), cluster);
            BinaryPrimitives.WriteUInt64LittleEndian(set.AsSpan(56), (ulong)data.Length);
            for (var k = 0; k < names; k++)
            {
                set[64 + k * 32] = (byte)(deleted ? 0x41 : 0xC1);
                Encoding.Unicode.GetBytes(name.Substring(k * 15, Math.Min(15, name.Length - k * 15))).CopyTo(set, 64 + k * 32 + 2);
            }
            set.CopyTo(disk, slot);
            var bitmap = Root;
            while (disk[bitmap] != 0x81) bitmap += 32;
            var bits = Cl(BinaryPrimitives.ReadUInt32LittleEndian(disk.AsSpan((int)bitmap + 20)));
            for (var i = 0; i < clusters; i++)
                if (markUsed(i)) disk[bits + (cluster + i - 2) / 8] |= (byte)(1 << (int)((cluster + i - 2) % 8));
        }

        public void Save() => File.WriteAllBytes(img, disk);
    }

    [Fact]
    public void Deleted_entry_sets_are_listed_and_rated_against_the_bitmap()
    {
        using var dir = new TempDir();
        var img = dir["ex.img"];
        Tool.Run("truncate", "-s", "16M", img);
        Tool.Run("mkfs.exfat", "-L", "EXVOL", img);
        var keep = Fs.Bytes(10_000, 4);
        var gone = Fs.Bytes(50_000, 5);
        var w = new ExFatWriter(img);
        w.Add("keep with a long name.txt", keep, false, _ => true);
        w.Add("gone.bin", gone, true, _ => false);
        w.Add("half reused.bin", Fs.Bytes(40_000, 6), true, i => i % 2 == 0);
        w.Add("all reused.bin", Fs.Bytes(40_000, 7), true, _ => true);
        w.Save();

        using var vol = new ImageFileSource(img);
        Assert.Equal("exFAT", FileSystemDetector.Identify(vol));
        var fs = FileSystemDetector.Open(vol);
        Assert.Equal("EXVOL", fs.Label);
        var k = Fs.Find(fs, "/keep with a long name.txt");
        Assert.Equal((false, Fs.Sha(keep)), (k.Deleted, Fs.Sha(Fs.Copy(fs, k).Content)));
        var g = Fs.Find(fs, "/gone.bin");
        Assert.Equal((true, RecoveryChance.Good, Fs.Sha(gone)), (g.Deleted, g.Chance, Fs.Sha(Fs.Copy(fs, g).Content)));
        Assert.Equal(RecoveryChance.Partial, Fs.Find(fs, "/half reused.bin").Chance);
        Assert.Equal(RecoveryChance.Overwritten, Fs.Find(fs, "/all reused.bin").Chance);
    }
}

public class NtfsTests
{
    private static NtfsFileSystem Open(string img) => (NtfsFileSystem)FileSystemDetector.Open(new ImageFileSource(img));

    private static void Patch(string img, long at, Action<byte[]> change, int length = 1024)
    {
        using var f = new FileStream(img, FileMode.Open, FileAccess.ReadWrite);
        var b = new byte[length];
        f.Position = at;
        f.ReadExactly(b);
        change(b);
        f.Position = at;
        f.Write(b);
    }

    [Fact]
    public void Ntfs_lists_resident_fragmented_deleted_and_orphaned_files_with_their_content()
    {
        using var dir = new TempDir();
        var img = dir["nt.img"];
        var small = Encoding.ASCII.GetBytes("resident!\n");
        var first = Fs.Bytes(400_000, 8);
        var big = Fs.Bytes(140 * 4096, 9);
        var lost = Fs.Bytes(20_000, 10);
        File.WriteAllBytes(dir["small"], small);
        File.WriteAllBytes(dir["first"], first);
        File.WriteAllBytes(dir["big"], big);
        File.WriteAllBytes(dir["lost"], lost);
        Tool.Run("truncate", "-s", "16M", img);
        Tool.Run("mkntfs", "-F", "-q", "-Q", "-L", "NTVOL", "-c", "4096", img);
        Tool.Run("ntfscp", "-q", img, dir["small"], "/small.txt");
        Tool.Run("ntfscp", "-q", img, dir["first"], "/first.bin");
        Tool.Run("ntfscp", "-q", img, dir["small"], "/after.txt");
        Tool.Run("ntfscp", "-q", img, dir["lost"], "/deleted.bin");
        // Fill all but 60 free clusters, then free first.bin's 98: big.bin's 140 can only fit in pieces.
        var free = long.Parse(Tool.Run("ntfscluster", "-i", img).Split('\n').Single(l => l.StartsWith("clusters of free space")).Split(':')[1]);
        File.WriteAllBytes(dir["filler"], Fs.Bytes((int)(free - 60) * 4096, 12));
        Tool.Run("ntfscp", "-q", img, dir["filler"], "/filler.bin");
        Tool.Run("ntfstruncate", img, Fs.Find(Open(img), "/first.bin").Id.ToString(), "0x80", "0");
        Tool.Run("ntfscp", "-q", img, dir["big"], "/big.bin");
        var live = Open(img);
        // Delete deleted.bin by hand: clear its record's in-use flag and free its clusters.
        var mftAt = live.MftExtents[0].Offset;
        var deleted = Fs.Find(live, "/deleted.bin");
        Patch(img, mftAt + deleted.Id * 1024, rec => rec[0x16] &= 0xFE);
        Patch(img, mftAt + Fs.Find(live, "/filler.bin").Id * 1024, rec => rec[0x16] &= 0xFE); // its clusters stay in use
        var bitmapAt = Fs.Find(live, "/$Bitmap").Extents[0].Offset;
        foreach (var x in deleted.Extents)
            for (var c = x.Offset / 4096; c < (x.Offset + x.Length) / 4096; c++)
                Patch(img, bitmapAt + c / 8, bit => bit[0] &= (byte)~(1 << (int)(c % 8)), 1);
        // Orphan after.txt: its parent reference names a record that is not there.
        Patch(img, mftAt + Fs.Find(live, "/after.txt").Id * 1024, rec =>
        {
            var at = rec.AsSpan().IndexOf(new byte[] { 5, 0, 0, 0, 0, 0, 5, 0 });
            new byte[] { 200, 0, 0, 0, 0, 0, 1, 0 }.CopyTo(rec, at);
        });

        var fs = Open(img);
        Assert.Equal(("NTFS", "NTVOL", 4096L, 1024), (fs.Kind, fs.Label, fs.ClusterSize, fs.RecordSize));
        Assert.True(fs.RecordsInPlace >= 16);
        var r = Fs.Find(fs, "/small.txt");
        Assert.NotNull(r.Resident);
        Assert.Equal(small, Fs.Copy(fs, r).Content);
        var b = Fs.Find(fs, "/big.bin");
        Assert.True(b.Extents.Count > 1, "big.bin should be fragmented");
        Assert.Equal((Fs.Sha(big), 0L), (Fs.Sha(Fs.Copy(fs, b).Content), Fs.Copy(fs, b).Unreadable));
        var d = Fs.Find(fs, "/deleted.bin");
        Assert.Equal((true, RecoveryChance.Good, Fs.Sha(lost)), (d.Deleted, d.Chance, Fs.Sha(Fs.Copy(fs, d).Content)));
        Assert.Equal(RecoveryChance.Overwritten, Fs.Find(fs, "/filler.bin").Chance);
        var orphan = Fs.Find(fs, "/Lost Files/after.txt");
        Assert.Same(fs.LostFiles, orphan.Parent);
    }

    [Fact]
    public void A_damaged_boot_sector_is_read_from_its_backup()
    {
        using var dir = new TempDir();
        var img = dir["nt.img"];
        File.WriteAllBytes(dir["f"], Fs.Bytes(30_000, 11));
        Tool.Run("truncate", "-s", "8M", img);
        Tool.Run("mkntfs", "-F", "-q", "-Q", "-c", "4096", img);
        Tool.Run("ntfscp", "-q", img, dir["f"], "/f.bin");
        Patch(img, 0, b => Array.Clear(b), 512);

        using var vol = new ImageFileSource(img);
        Assert.Equal("NTFS", FileSystemDetector.Identify(vol));
        var fs = (NtfsFileSystem)FileSystemDetector.Open(vol);
        Assert.Contains(fs.Notes, n => n.Contains("backup"));
        Assert.Equal(Fs.Sha(File.ReadAllBytes(dir["f"])), Fs.Sha(Fs.Copy(fs, Fs.Find(fs, "/f.bin")).Content));
    }

    [Fact]
    public void A_compressed_file_decodes_to_its_content()
    {
        // Made once with ntfs-3g's FUSE compression (no tool here compresses without FUSE); the
        // unused $LogFile and $UpCase were zeroed to keep the fixture small.
        using var dir = new TempDir();
        using (var gz = new GZipStream(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", "ntfs-compressed.img.gz")), CompressionMode.Decompress))
        using (var f = File.Create(dir["c.img"])) gz.CopyTo(f);
        var expected = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("compressible line\n", 200_000 / 18 + 1)))[..200_000];

        var fs = Open(dir["c.img"]);
        var c = Fs.Find(fs, "/c/comp.txt");
        Assert.True(c.Compressed);
        Assert.Equal((Fs.Sha(expected), 0L), (Fs.Sha(Fs.Copy(fs, c).Content), Fs.Copy(fs, c).Unreadable));
    }
}
