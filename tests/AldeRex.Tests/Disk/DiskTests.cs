using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using AldeRex.Disk;

namespace AldeRex.Tests.Disk;

public class PartitionTableTests
{
    [Fact]
    public void Mbr_with_logical_partitions_and_gpt_are_listed()
    {
        using var dir = new TempDir();
        var mbr = dir["d.raw"];
        Tool.Run("truncate", "-s", "64M", mbr);
        Tool.Sh($"printf 'label: dos\\nstart=2048, size=20480, type=c\\nstart=22528, size=40960, type=5\\nstart=24576, size=10240, type=7\\nstart=36864, size=20480, type=83\\n' | sfdisk -q {mbr}");
        using (var d = DiskImage.Open(mbr))
        {
            var parts = PartitionTable.Read(d);
            Assert.Equal(new[] { (2048L, 20480L, "FAT32"), (24576L, 10240L, "NTFS/exFAT"), (36864L, 20480L, "Linux") },
                parts.Select(p => (p.Offset / 512, p.Length / 512, p.Type)));
            Assert.Equal(new[] { 1, 2, 3 }, parts.Select(p => p.Index));
            Assert.Contains("Linux", parts[2].Display);
        }

        var gpt = dir["g.raw"];
        Tool.Run("truncate", "-s", "64M", gpt);
        Tool.Run("sgdisk", "-o", gpt);
        Tool.Run("sgdisk", "-n", "1:2048:+20M", "-t", "1:0700", "-c", "1:data one", gpt);
        Tool.Run("sgdisk", "-n", "2:0:+10M", "-t", "2:8300", gpt);
        using var g = DiskImage.Open(gpt);
        var gp = PartitionTable.Read(g);
        Assert.Equal(new[] { ("data one", "Windows数据", 20L << 20), ("", "Linux", 10L << 20) }, gp.Select(p => (p.Name, p.Type, p.Length)));
        Assert.Equal(2048L * 512, gp[0].Offset);
    }
}

public class ImageTests
{
    private static byte[] RawDisk(string path, int size = 4 << 20)
    {
        var data = new byte[size];
        new Random(7).NextBytes(data);
        data.AsSpan(size / 2, 1 << 20).Clear(); // a hole, so sparse formats leave blocks out
        File.WriteAllBytes(path, data);
        return data;
    }

    private static byte[] ReadAll(IBlockSource s, int count) => s.Read(0, count);

    [Fact]
    public void Vhd_and_vmdk_from_qemu_read_back_equal_to_the_raw_image()
    {
        using var dir = new TempDir();
        var raw = RawDisk(dir["d.raw"]);
        foreach (var (format, sub, file) in new[] { ("vpc", "fixed", "f.vhd"), ("vpc", "dynamic", "d.vhd"),
                     ("vmdk", "monolithicSparse", "s.vmdk"), ("vmdk", "streamOptimized", "o.vmdk") })
        {
            Tool.Run("qemu-img", "convert", "-f", "raw", "-O", format, "-o", "subformat=" + sub, dir["d.raw"], dir[file]);
            var chain = VirtualDiskChain.Resolve(dir[file]);
            Assert.Single(chain.Links);
            Assert.Equal(format == "vpc" ? "VHD" : "VMDK", chain.Top.Format);
            using var src = DiskImage.Open(dir[file]);
            Assert.True(src.Length >= raw.Length, file);
            Assert.True(raw.AsSpan().SequenceEqual(ReadAll(src, raw.Length)), file);
        }
        using var plain = DiskImage.Open(dir["d.raw"]);
        Assert.Equal(raw.Length, plain.Length);
    }

    /// <summary>A differencing VHD over parent.vhd: footer, dynamic header with the parent's id and a
    /// relative W2ru locator, the BAT and one block holding the first half of its sectors.</summary>
    internal static void WriteChild(string path, byte[] parentId, long size, int blockIndex, byte fill)
    {
        const int block = 64 * 1024, bitmap = 512;
        var entries = (int)(size / block);
        var footer = new byte[512];
        "conectix"u8.CopyTo(footer);
        BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(8), 2);
        BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(12), 0x10000);
        BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(16), 512);
        BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(40), (ulong)size);
        BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(48), (ulong)size);
        BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(60), 4);
        RandomNumberGenerator.Fill(footer.AsSpan(68, 16));

        var header = new byte[1024];
        "cxsparse"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(8), ulong.MaxValue);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(16), 1536);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), 0x10000);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(28), (uint)entries);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(32), block);
        parentId.CopyTo(header, 40);
        var locator = Encoding.Unicode.GetBytes(".\\parent.vhd");
        var batBytes = (entries * 4 + 511) / 512 * 512;
        long locatorAt = 1536 + batBytes, blockAt = locatorAt + 512;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(576), 0x57327275); // W2ru
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(580), 512);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(584), (uint)locator.Length);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(592), (ulong)locatorAt);

        var bat = new byte[batBytes];
        bat.AsSpan().Fill(0xFF);
        BinaryPrimitives.WriteUInt32BigEndian(bat.AsSpan(blockIndex * 4), (uint)(blockAt / 512));
        var blockBytes = new byte[bitmap + block];
        blockBytes.AsSpan(0, block / 512 / 16).Fill(0xFF); // the first half of the sectors are the child's
        blockBytes.AsSpan(bitmap).Fill(fill);

        using var f = File.Create(path);
        f.Write(footer); f.Write(header); f.Write(bat);
        f.Write(locator); f.Write(new byte[512 - locator.Length]);
        f.Write(blockBytes); f.Write(footer);
    }

    [Fact]
    public void Differencing_vhd_reads_over_its_parent_and_reports_a_missing_one()
    {
        using var dir = new TempDir();
        var raw = RawDisk(dir["d.raw"]);
        Tool.Run("qemu-img", "convert", "-f", "raw", "-O", "vpc", "-o", "subformat=fixed", dir["d.raw"], dir["parent.vhd"]);
        var parentFooter = File.ReadAllBytes(dir["parent.vhd"])[^512..];
        var size = (long)BinaryPrimitives.ReadUInt64BigEndian(parentFooter.AsSpan(48));
        WriteChild(dir["child.vhd"], parentFooter[68..84], size, 2, 0x5A);

        var chain = VirtualDiskChain.Resolve(dir["child.vhd"]);
        Assert.Null(chain.MissingParent);
        Assert.Equal(new[] { "child.vhd", "parent.vhd" }, chain.Links.Select(l => l.FileName));
        Assert.True(chain.Top.Differencing);
        var expected = raw.ToArray();
        expected.AsSpan(2 * 65536, 32768).Fill(0x5A);
        using (var top = VirtualDiskChain.Open(chain, 0))
            Assert.True(expected.AsSpan().SequenceEqual(top.Read(0, raw.Length)));
        using (var level1 = VirtualDiskChain.Open(chain, 1))
            Assert.True(raw.AsSpan().SequenceEqual(level1.Read(0, raw.Length)));

        // A parent with another id is not taken; with the parent gone the chain says so, and opening throws.
        WriteChild(dir["other.vhd"], new byte[16], size, 2, 0x5A);
        File.Move(dir["other.vhd"], dir["child2.vhd"]);
        Assert.NotNull(VirtualDiskChain.Resolve(dir["child2.vhd"]).MissingParent);
        File.Delete(dir["parent.vhd"]);
        var orphan = VirtualDiskChain.Resolve(dir["child.vhd"]);
        Assert.Single(orphan.Links);
        Assert.Contains("parent", orphan.MissingParent);
        Assert.Throws<NotSupportedException>(() => VirtualDiskChain.Open(orphan, 0));
    }
}

public class ReadHelperTests
{
    /// <summary>A source of 8 sectors of 0x11 whose sector 3 can't be read.</summary>
    private sealed class BadSector : IBlockSource
    {
        public string Name => "bad";
        public long Length => 8 * 512;
        public int SectorSize => 512;
        public int ReadAt(long offset, Span<byte> into)
        {
            var n = (int)Math.Max(0, Math.Min(into.Length, Length - offset));
            if (offset < 4 * 512 && offset + n > 3 * 512) throw new IOException("CRC error");
            into[..n].Fill(0x11);
            return n;
        }
        public void Dispose() { }
    }

    [Fact]
    public void ReadTolerant_zero_fills_the_bad_sector_and_counts_it_while_Read_throws()
    {
        var src = new BadSector();
        var buffer = new byte[10 * 512];
        buffer.AsSpan().Fill(0xEE);
        Assert.Equal(512 + 2 * 512, src.ReadTolerant(0, buffer)); // one bad sector, two past the end
        Assert.All(buffer[..(3 * 512)], b => Assert.Equal(0x11, b));
        Assert.All(buffer[(3 * 512)..(4 * 512)], b => Assert.Equal(0, b));
        Assert.All(buffer[(4 * 512)..(8 * 512)], b => Assert.Equal(0x11, b));
        Assert.Throws<IOException>(() => src.Read(0, 4096));
        Assert.Throws<EndOfStreamException>(() => src.Read(4096 - 512, 1024));
    }
}

public class DiskListTests
{
    [Fact]
    public void Disks_take_their_number_from_a_text_identifier_and_gather_their_own_volumes()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir["diskutil"], """
            #!/bin/sh
            cat <<'EOF'
            {"AllDisksAndPartitions": [
              {"DeviceIdentifier": "disk2", "MediaName": "Stick", "Size": 16000000000, "DeviceNode": 7, "Removable": true},
              {"DeviceIdentifier": "disk0", "MediaName": "System SSD", "Size": 512000000000, "DeviceNode": 12}],
             "VolumesFromDisks": [
              {"DeviceIdentifier": "E:", "VolumeName": "STICK", "Size": 15000000000, "DiskNumber": 2},
              {"DeviceIdentifier": "C:", "VolumeName": "OS", "Size": 500000000000, "DiskNumber": 0}]}
            EOF
            """);
        File.SetUnixFileMode(dir["diskutil"], UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir.Path + ":" + path);
        try
        {
            var (physical, logical) = Disks.List();
            Assert.Equal(new[] { (0, "System SSD", "C:", "Internal / NVMe", false), (2, "Stick", "E:", "USB", false) },
                physical.Select(p => (p.Number, p.Model, p.Letters, p.Bus, p.IsSystem)));
            Assert.Equal("CE", string.Concat(logical.Select(l => l.Letter)));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
