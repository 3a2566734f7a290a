/*
 * Reads a disk's first sector and turns either its MBR entries (following extended-partition EBR
 * chains) or a GPT header and entry array into a list of PartitionInfo with byte offsets and
 * lengths, numbered in the order found. Read chooses the scheme: without a 0x55AA signature only
 * GPT is tried, a volume boot sector means a whole-disk file system with no partitions, and a 0xEE
 * entry tries GPT before falling back to MBR. Gpt and Ebr append to the caller's list, so Read
 * clears it between failed attempts. MbrType and GptType turn type codes into display labels.
 */
using System.Buffers.Binary;

namespace AldeRex.Disk;

/// <summary>MBR / GPT 分区表解析（只读）。</summary>
public static class PartitionTable
{
    public static List<PartitionInfo> Read(IBlockSource disk)
    {
        var parts = new List<PartitionInfo>();
        // A source shorter than two 512-byte sectors yields an empty list.
        if (disk.Length < 1024) return parts;
        int ss = disk.SectorSize;
        // The boot sector is read as 512 bytes whatever the reported sector size is.
        byte[] boot = disk.Read(0, 512);
        // The check looks at offset 0 for NTFS/exFAT OEM IDs or FAT type strings at the FAT12/16
        // and FAT32 positions.
        bool IsVolumeBootSector() => boot.AsSpan(3, 8).SequenceEqual("NTFS    "u8)
            || boot.AsSpan(3, 8).SequenceEqual("EXFAT   "u8)
            || boot.AsSpan(54, 3).SequenceEqual("FAT"u8)
            || boot.AsSpan(82, 3).SequenceEqual("FAT"u8);
        // The four 16-byte MBR entries start at byte 446 with the type byte at +4, and 0xEE there
        // marks a protective MBR.
        bool gptHinted = Enumerable.Range(0, 4).Any(i => boot[446 + i * 16 + 4] == 0xEE);

        if (!(boot[510] == 0x55 && boot[511] == 0xAA))
        {
            // 无签名：按当前扇区大小探测 GPT（含备份头），再试 4K 扇区
            if (Gpt(disk, ss, parts) && parts.Count > 0) return parts;
            parts.Clear();
            // A reported 512-byte sector size may sit over 4096-byte logical sectors, so GPT is
            // retried with its header at byte 4096.
            if (ss == 512 && Gpt(disk, 4096, parts) && parts.Count > 0) return parts;
            parts.Clear();
            return parts;
        }
        if (IsVolumeBootSector()) return parts;               // 整盘文件系统（VHD/IMG/USB 无分区表）

        if (gptHinted)
        {
            // 保护式 MBR：先探测 GPT，失败再按 MBR 解析
            if (Gpt(disk, ss, parts)) return parts;
            if (ss == 512 && Gpt(disk, 4096, parts)) return parts;
        }
        for (int i = 0; i < 4; i++)
        {
            var e = boot.AsSpan(446 + i * 16, 16);
            byte type = e[4];
            // Start and count are sector numbers: start 2048 and count 204800 at 512 bytes give
            // offset 1,048,576 and length 104,857,600.
            long start = BinaryPrimitives.ReadUInt32LittleEndian(e[8..]);
            long count = BinaryPrimitives.ReadUInt32LittleEndian(e[12..]);
            if (type == 0 || count == 0) continue;
            byte status = e[0];
            // Only the boot flags 0x00 and 0x80 are accepted, and any other value skips the entry.
            if (status != 0 && status != 0x80) continue;
            // An entry may reach at most one sector past the end of the disk.
            if (start == 0 || (start + count) * ss > disk.Length + ss) continue;
            // Extended container types start an EBR walk whose base is the container's own start,
            // and the logical partitions found are added instead of the container.
            if (type == 0x05 || type == 0x0F || type == 0x85)
                Ebr(disk, start * ss, start * ss, parts, ss, 0);
            else parts.Add(new PartitionInfo(parts.Count + 1, start * ss, count * ss, Messages.Bc(), MbrType(type), ""));
        }
        return parts;
    }

    /// <summary>逻辑分区 EBR 链：start 为本 EBR 的绝对字节偏移，relBase 为扩展分区起点。</summary>
    private static void Ebr(IBlockSource d, long start, long relBase,
        List<PartitionInfo> parts, int ss, int depth)
    {
        // The depth limit ends a chain that loops back on itself after 128 links.
        if (depth > 128 || start + 512 > d.Length) return;
        byte[] b = d.Read(start, 512);
        if (b[510] != 0x55 || b[511] != 0xAA) return;
        var entry = b.AsSpan(446, 16);
        var next = b.AsSpan(462, 16);
        // The logical entry's start is relative to this EBR, while the next-EBR link below is
        // relative to relBase.
        if (entry[4] != 0 && BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]) > 0)
            parts.Add(new PartitionInfo(parts.Count + 1,
                start + BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]) * ss,
                BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]) * ss,
                "逻辑分区", MbrType(entry[4]), ""));
        byte nextType = next[4];
        if (nextType == 5 || nextType == 0x0F || nextType == 0x85)
            Ebr(d, relBase + BinaryPrimitives.ReadUInt32LittleEndian(next[8..]) * ss, relBase,
                parts, ss, depth + 1);
    }

    private static bool Gpt(IBlockSource d, int ss, List<PartitionInfo> parts)
    {
        // At least three sectors are required, and only the 92 bytes of the header at LBA 1 that
        // the parser uses are read.
        if (d.Length < ss * 3) return false;
        byte[] hdr = d.Read(ss, 92);
        if (!hdr.AsSpan(0, 8).SequenceEqual("EFI PART"u8))
        {
            // For example, 10,485,760 bytes at 512 bytes per sector puts the backup header at LBA
            // 20479.
            long lastLba = d.Length / ss - 1;       // 最后一个 LBA 上的备份头
            hdr = d.Read(lastLba * ss, 92);
            if (!hdr.AsSpan(0, 8).SequenceEqual("EFI PART"u8)) return false;
        }
        // Header offsets 72, 80 and 84 hold the entry-array LBA, the entry count (capped at 1024)
        // and the entry size.
        long entryLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(hdr.AsSpan(72));
        int count = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(80)), 1024);
        int entrySize = (int)BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(84));
        if (entrySize < 128 || entrySize > 4096) return false;
        // For example, 128 entries of 128 bytes at LBA 2 with 512-byte sectors means reading
        // 16,384 bytes from byte 1024.
        byte[] entries = d.Read(entryLba * ss, count * entrySize);
        for (int i = 0; i < count; i++)
        {
            var e = entries.AsSpan(i * entrySize, entrySize);
            var typeGuid = new Guid(e[..16]);
            if (typeGuid == Guid.Empty) continue;
            long startLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[32..]);
            long endLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[40..]);
            // The name is 72 bytes of UTF-16, so at most 36 characters, padded with NULs.
            string name = System.Text.Encoding.Unicode.GetString(e.Slice(56, 72)).TrimEnd('\0');
            // End LBA is inclusive, so size is (endLba - startLba + 1) sectors.
            if (startLba > 0 && endLba >= startLba && (endLba + 1) * ss <= d.Length)
                parts.Add(new PartitionInfo(parts.Count + 1, startLba * ss, (endLba - startLba + 1) * ss,
                    Messages.Bd(), GptType(typeGuid), name));
        }
        return true;
    }

    public static string MbrType(byte t) => t switch
    {
        0x07 => "NTFS/exFAT",
        0x0B or 0x0C => "FAT32",
        0x01 or 0x04 or 0x06 or 0x0E => "FAT",
        0x27 => "WinRE",
        0x83 => "Linux",
        0x82 => "Swap",
        0x8E => "Linux LVM",
        0xAF => "APFS/HFS+",
        0xEE => "GPT保护",
        0x42 => "Windows LDM",
        0xEF => "EFI",
        _ => $"type 0x{t:X2}",
    };
    public static string GptType(Guid g)
    {
        // Guid.ToString gives the lowercase hyphenated form, so it is uppercased to match the
        // literal keys.
        string key = g.ToString().ToUpperInvariant();
        // These comparisons run before the fixed table, so a match here takes precedence.
        if (key == Messages.Bm() || key == Messages.BN()) return "Windows LDM";
        if (key == Messages.Bo()) return Messages.BQ();
        return key switch
        {
            "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" => "EFI",
            "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" => "MSR",
            "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" => "Windows数据",
            "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" => "WinRE",
            "0FC63DAF-8483-4772-8E79-3D69D8477DE4" => "Linux",
            "48465300-0000-11AA-AA11-00306543ECAC" => "APFS/HFS+",
            _ => "未知",
        };
    }
}
