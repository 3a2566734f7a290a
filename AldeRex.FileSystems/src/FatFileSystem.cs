/*
 * Reads a FAT volume without writing to it and builds an FsEntry tree from its directories. Open
 * checks the boot sector with Detect. The constructor then works out the layout from the BIOS
 * parameter block and decodes the first allocation table into _fat, which must happen before
 * ScanDirectory runs, because every chain lookup and cluster offset depends on those fields.
 * ScanDirectory walks 32-byte entries recursively, numbering entries from the shared _nextId
 * counter. Live files get extents from their FAT chains; deleted ones get one run sized from the
 * recorded file size, rated by how many of its clusters the table now marks as used. CopyContent
 * later streams those extents.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AldeRex.Disk;

namespace AldeRex.FileSystems;

/// <summary>
/// Read-only FAT12/16/32 driver. Traverses the directory tree, recovers deleted entries (first byte E5)
/// with their original name from the long-file-name records when possible; otherwise the destroyed first
/// letter of the short name is replaced. Deleted files are assumed to occupy contiguous clusters, since
/// their chains are cleared from the allocation table.
/// </summary>
public sealed class FatFileSystem : IFileSystem
{
    public string Kind { get; }
    public string Label { get; private set; } = "(unlabeled)";
    public IBlockSource Volume { get; }
    public long ClusterSize { get; }
    /// <summary>
    /// Root takes id 0 and LostFiles id -1, so the counter for scanned entries starts at 1.
    /// </summary>
    public FsEntry Root { get; } = new() { Id = 0, IsDirectory = true };
    public FsEntry LostFiles { get; } = new() { Id = -1, Name = "Lost Files", IsDirectory = true };
    public IReadOnlyList<string> Notes => _notes;

    private readonly List<string> _notes = new List<string>();
    private long _nextId = 1;

    private readonly int _bytesPerSector, _fatBits;
    private readonly long _fatOffset, _rootDirOffset, _dataOffset, _clusterCount;
    private readonly int _rootEntryCount;
    private readonly uint _rootCluster;
    /// <summary>
    /// Decoded allocation-table entries indexed by cluster number; it may be shorter than the
    /// cluster count when the table read was capped.
    /// </summary>
    private readonly uint[] _fat;

    private FatFileSystem(IBlockSource vol, byte[] boot)
    {
        Volume = vol;
        // Parameter block fields at fixed offsets: bytes per sector at 11, sectors per cluster at
        // 13, reserved sectors at 14, FAT count at 16, root entry count at 17, 16-bit total
        // sectors at 19.
        int bytesPerSec = _bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        int sectorsPerCluster = boot[13];
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(14));
        int fats = boot[16];
        _rootEntryCount = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(17));
        long totalSectors = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(19));
        // A zero 16-bit total means the count is in the 32-bit field at offset 32.
        if (totalSectors == 0)
        {
            totalSectors = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(32));
        }

        long sectorsPerFat = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(22));
        if (sectorsPerFat == 0) // FAT32
        {
            sectorsPerFat = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(36));
        }

        ClusterSize = (long)bytesPerSec * sectorsPerCluster;
        _fatOffset = (long)reserved * bytesPerSec;
        // Example: 512 root entries of 32 bytes with 512-byte sectors gives (16384 + 511) / 512 =
        // 32 sectors; FAT32 stores 0 entries, so this is 0 and the data area follows the tables
        // directly.
        long rootDirSectors = ((_rootEntryCount * 32) + bytesPerSec - 1) / bytesPerSec;
        // Example: 4 reserved sectors, 2 FATs of 8 sectors, and 512-byte sectors put the FAT at
        // 2048 and the fixed root directory at 2048 + 2·8·512 = 10240; with 32 root sectors, data
        // starts at 26624.
        _rootDirOffset = _fatOffset + (fats * sectorsPerFat * bytesPerSec);
        _dataOffset = _rootDirOffset + (rootDirSectors * bytesPerSec);
        _clusterCount = (totalSectors * bytesPerSec - _dataOffset) / ClusterSize;
        // The FAT type is decided only by the cluster count, using the 4085 and 65525 thresholds,
        // never by the type string.
        _fatBits = _clusterCount < 4085 ? 12 : _clusterCount < 65525 ? 16 : 32;
        Kind = _fatBits == 32 ? "FAT32" : _fatBits == 16 ? "FAT16" : "FAT12";
        // Only FAT32 keeps its root directory in a cluster chain; FAT12/16 use the fixed region at
        // _rootDirOffset.
        _rootCluster = (uint)(_fatBits == 32 ? BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(44)) : 0);

        // Only the first FAT copy is read, and at most 512 MiB of it.
        var fat = vol.Read(_fatOffset, (int)Math.Min(sectorsPerFat * bytesPerSec, 512L << 20));
        // Bounded both by the clusters the volume holds, plus the two reserved entries, and by how
        // many entries of _fatBits each fit in the bytes actually read.
        long clusters = Math.Min(_clusterCount + 2, fat.Length * 8L / _fatBits);
        _fat = new uint[clusters];
        for (long i = 0; i < clusters; i++)
        {
            // FAT32 drops the top four bits. FAT12 packs two entries into three bytes at i·3/2: an
            // even index keeps the low 12 bits, and an odd one shifts right by 4, so entry 3 is
            // read from byte 4.
            _fat[i] = _fatBits switch
            {
                32 => BinaryPrimitives.ReadUInt32LittleEndian(fat.AsSpan((int)(i * 4))) & 0x0FFFFFFF,
                16 => BinaryPrimitives.ReadUInt16LittleEndian(fat.AsSpan((int)(i * 2))),
                _ => (uint)((i & 1) == 0
                    ? BinaryPrimitives.ReadUInt16LittleEndian(fat.AsSpan((int)(i * 3 / 2))) & 0x0FFF
                    : BinaryPrimitives.ReadUInt16LittleEndian(fat.AsSpan((int)(i * 3 / 2))) >> 4),
            };
        }

        // The 11-byte volume label sits at 71 in the FAT32 extended block and at 43 otherwise; "NO
        // NAME" means none was set.
        string label = Encoding.ASCII.GetString(boot, _fatBits == 32 ? 71 : 43, 11).Trim();
        Label = label == "NO NAME" ? "(unlabeled)" : label;
    }

    /// <summary>Whether the boot sector has the characteristics of a FAT volume.</summary>
    public static bool Detect(ReadOnlySpan<byte> b)
    {
        // Requires the 0x55 0xAA signature at the end of the 512-byte sector.
        if (b.Length < 512 || b[510] != 0x55 || b[511] != 0xAA)
        {
            return false;
        }

        int bytesPerSec = BinaryPrimitives.ReadUInt16LittleEndian(b[11..]);
        int sectorsPerCluster = b[13];
        // Sectors per cluster must be a nonzero power of two; x & (x − 1) is zero only for such
        // values.
        if (bytesPerSec is not (512 or 1024 or 2048 or 4096) || sectorsPerCluster == 0 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0)
        {
            return false;
        }

        // Also needs nonzero reserved sectors and one to four FATs, plus either a "FAT" type
        // string at 54 (FAT12/16) or 82 (FAT32) or a media byte of 0xF0 or 0xF8.
        return BinaryPrimitives.ReadUInt16LittleEndian(b[14..]) != 0 && b[16] is <= 4 and > 0 &&
               (b.Slice(54, 3).SequenceEqual("FAT"u8) || b.Slice(82, 3).SequenceEqual("FAT"u8) || b[21] is 0xF0 or 0xF8);
    }

    /// <summary>Opens a FAT12/16/32 volume and scans its tree.</summary>
    public static FatFileSystem Open(IBlockSource vol, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var boot = vol.Read(0, 512);
        if (!Detect(boot))
        {
            throw new InvalidDataException("The boot sector is not that of a FAT file system.");
        }

        var fs = new FatFileSystem(vol, boot);
        progress?.Report(fs.Kind + " volume...");
        if (fs._fatBits == 32)
        {
            fs.ScanDirectory(fs.Root, fs.ReadChain(fs._rootCluster), false, 0, ct);
        }
        else
        {
            // The fixed root region holds exactly _rootEntryCount entries of 32 bytes.
            fs.ScanDirectory(fs.Root, vol.Read(fs._rootDirOffset, fs._rootEntryCount * 32), false, 0, ct);
        }

        return fs;
    }

    private bool IsEndOfChain(uint value)
    {
        // Values at or above xFF8 for each width end a chain; a FAT12 end marker is 0xFF8.
        return _fatBits switch { 16 => value >= 0xFFF8, 32 => value >= 0x0FFFFFF8, _ => value >= 0xFF8 };
    }

    private long ClusterOffset(long cluster)
    {
        // Data clusters are numbered from 2, so cluster 5 starts three clusters past _dataOffset.
        return _dataOffset + ((cluster - 2) * ClusterSize);
    }

    private bool IsValidCluster(long cluster)
    {
        return cluster >= 2 && cluster < _clusterCount + 2;
    }

    /// <summary>Cluster chain, stopping early if it is corrupted or contradictory.</summary>
    private List<long> GetChain(uint start, long maxClusters = long.MaxValue)
    {
        var chain = new List<long>();
        var seen = new HashSet<long>();
        long c = start;
        // The seen set stops loops in a corrupted FAT. The limit maxClusters caps the chain length.
        while (IsValidCluster(c) && seen.Add(c) && chain.Count < maxClusters)
        {
            chain.Add(c);
            // A cluster past the decoded table is still kept, but its successor is unknown, so the
            // chain ends there.
            if (c >= _fat.Length)
            {
                break;
            }

            uint next = _fat[c];
            // A value of 0 (free) or 1 (reserved) means there is no successor.
            if (next is < 2 || IsEndOfChain(next))
            {
                break;
            }

            c = next;
        }

        return chain;
    }

    private byte[] ReadChain(uint start)
    {
        // Caps directory chains at 65536 clusters; the buffer is sized to the clusters actually
        // found.
        var cs = GetChain(start, 64 << 10);
        var data = new byte[cs.Count * ClusterSize];
        for (int i = 0; i < cs.Count; i++)
        {
            Volume.ReadTolerant(ClusterOffset(cs[i]), data.AsSpan((int)(i * ClusterSize), (int)ClusterSize));
        }

        return data;
    }

    private static DateTime? DosDateTime(ushort date, ushort time)
    {
        // A zero date means the field was never set.
        if (date == 0)
        {
            return null;
        }

        try
        {
            // Date bits hold year−1980 (7 bits), month (4) and day (5); time bits hold hour (5),
            // minute (6) and seconds/2 (5). A time of 0x6000 gives 12:00:00, and callers passing
            // time 0 get midnight.
            return new DateTime(1980 + (date >> 9), (date >> 5) & 15, date & 31, time >> 11, (time >> 5) & 63, (time & 31) * 2);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null; // corrupted date field
        }
    }

    private static byte LfnChecksum(ReadOnlySpan<byte> shortName)
    {
        byte s = 0;
        for (int i = 0; i < 11; i++)
        {
            // Rotates the running sum right by one bit, then adds the next short-name byte, over
            // all 11 bytes.
            s = (byte)(((s & 1) << 7) + (s >> 1) + shortName[i]);
        }

        return s;
    }

    private void ScanDirectory(FsEntry parent, byte[] buffer, bool deletedParent, int depth, CancellationToken ct)
    {
        // The depth cap bounds recursion when directories on a damaged volume point back at each
        // other.
        if (depth > 64)
        {
            return;
        }

        ct.ThrowIfCancellationRequested();
        // Long-name records collect here until the short entry they belong to; each carries its
        // checksum from offset 13.
        var lfn = new List<(int Seq, string Name, byte Sum)>();
        for (int p = 0; p + 32 <= buffer.Length; p += 32)
        {
            var ent = buffer.AsSpan(p, 32);
            if (ent[0] == 0)
            {
                break; // no further entries
            }

            byte attr = ent[11];
            if (attr == 0x0F) // long file name record
            {
                // Ordered fields 1, 2, and 3 have a length of 10, 12, and 4 bytes, respectively; all in UTF16
                string chunk = Encoding.Unicode.GetString(ent.Slice(1, 10)) +
                               Encoding.Unicode.GetString(ent.Slice(14, 12)) +
                               Encoding.Unicode.GetString(ent.Slice(28, 4));
                int nul = chunk.IndexOf('\0');
                if (nul >= 0)
                {
                    chunk = chunk[..nul];
                }

                // The low five bits give the sequence number; a deleted record gets −1. The piece
                // is cut at its first NUL.
                lfn.Add((ent[0] == 0xE5 ? -1 : ent[0] & 0x1F, chunk.Replace('\uFFFF', '\0'), ent[13]));
                continue;
            }

            // Everything under a deleted directory counts as deleted even if its own first byte is
            // intact.
            bool deletedDir = ent[0] == 0xE5 || deletedParent;
            if ((attr & 0x08) != 0) // volume label
            {
                // The label entry is used only if the boot sector has no label of its own.
                if (depth == 0 && !deletedDir && Label is "" or "(unlabeled)")
                {
                    Label = Encoding.ASCII.GetString(ent.Slice(0, 11)).Trim();
                }

                lfn.Clear();
                continue;
            }

            var shortName = ent.Slice(0, 11).ToArray();
            if (shortName[0] == '.')
            {
                lfn.Clear();
                continue; // '.' and '..'
            }

            // Recovery is tried only when all pending long-name records agree on one checksum.
            if (shortName[0] == 0xE5 && lfn.Count > 0 && lfn.All(l => l.Sum == lfn[0].Sum))
            {
                // Since the first letter of the name was destroyed, we recover it making the checksum match
                for (int c = 0x20; c < 256; c++)
                {
                    shortName[0] = (byte)c;
                    // Takes the first byte from 0x20 up that reproduces the checksum. If none
                    // does, the byte is reset to 0xE5 and later shown as '_'.
                    if (c != 0xE5 && c != '.' && LfnChecksum(shortName) == lfn[0].Sum)
                    {
                        break;
                    }

                    shortName[0] = 0xE5;
                }
            }

            byte sum = LfnChecksum(shortName);
            string? longName = null;
            var matching = lfn.Where(l => l.Sum == sum).ToList();
            // The long name is used only when every pending record matches this entry's checksum;
            // one stray record drops back to the short name.
            if (matching.Count > 0 && matching.Count == lfn.Count)
            {
                // Records are stored last piece first, so reversing them restores reading order.
                longName = string.Concat(Enumerable.Reverse(matching).Select(l => l.Name));
            }

            lfn.Clear();

            if (shortName[0] == 0xE5)
            {
                shortName[0] = (byte)'_';
            }

            if (shortName[0] == 0x05)
            {
                shortName[0] = 0xE5; // 0x05 stands for a real 0xE5 (KANJI)
            }

            string baseName = Encoding.Latin1.GetString(shortName, 0, 8).TrimEnd();
            string extension = Encoding.Latin1.GetString(shortName, 8, 3).TrimEnd();
            // Flag bits in byte 12: 0x08 lowercases the base name and 0x10 the extension.
            if ((ent[12] & 0x08) != 0)
            {
                baseName = baseName.ToLowerInvariant();
            }

            if ((ent[12] & 0x10) != 0)
            {
                extension = extension.ToLowerInvariant();
            }

            string name = longName ?? (extension.Length > 0 ? baseName + "." + extension : baseName);
            if (name.Length == 0 || name.Any(c => c < ' '))
            {
                continue; // invalid name; it might be an LFN fragment of a damaged directory
            }

            // The high word at 20 is meaningful only on FAT32; the low word is at 26.
            uint cluster = ((uint)BinaryPrimitives.ReadUInt16LittleEndian(ent[20..]) << 16) |
                        BinaryPrimitives.ReadUInt16LittleEndian(ent[26..]);
            if (_fatBits != 32)
            {
                cluster &= 0xFFFF;
            }

            bool dir = (attr & 0x10) != 0;
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(ent[28..]);
            var entry = new FsEntry()
            {
                Id = _nextId++,
                Name = name,
                IsDirectory = dir,
                Deleted = deletedDir,
                Size = dir ? 0 : size,
                Parent = parent,
                Created = DosDateTime(BinaryPrimitives.ReadUInt16LittleEndian(ent[16..]), BinaryPrimitives.ReadUInt16LittleEndian(ent[14..])),
                Modified = DosDateTime(BinaryPrimitives.ReadUInt16LittleEndian(ent[24..]), BinaryPrimitives.ReadUInt16LittleEndian(ent[22..])),
                Accessed = DosDateTime(BinaryPrimitives.ReadUInt16LittleEndian(ent[18..]), 0),
            };
            parent.Children.Add(entry);

            if (dir)
            {
                if (!IsValidCluster(cluster))
                {
                    continue;
                }

                // A live directory follows its chain. A deleted one has no chain left, so only its
                // first cluster is read.
                var data = !deletedDir ? ReadChain(cluster) : Volume.Read(ClusterOffset(cluster), (int)ClusterSize);
                if (deletedDir)
                {
                    // A directory's first cluster begins with a "." entry marked as a directory,
                    // with or without the archive bit; anything else means the cluster was reused.
                    if (data[0] != '.' || data[11] is not (0x10 or 0x30))
                    {
                        entry.Chance = RecoveryChance.Overwritten;
                        entry.Note = "The beginning of the directory was overwritten; part of its content is probably not recoverable.";
                        continue;
                    }

                    // The chain is gone: extend over the following free clusters that still look like directory data
                    for (long n = cluster + 1; IsValidCluster(n) && n < cluster + 64 && (n >= _fat.Length || _fat[n] == 0); n++)
                    {
                        var next = Volume.Read(ClusterOffset(n), (int)ClusterSize);
                        if (!LooksLikeDirectory(next))
                        {
                            break;
                        }

                        data = [..data, ..next];
                    }
                }

                ScanDirectory(entry, data, deletedDir, depth + 1, ct);
            }
            else if (size > 0)
            {
                // Rounds up to whole clusters: 5000 bytes with 2048-byte clusters gives 3.
                long want = (size + ClusterSize - 1) / ClusterSize;
                if (!IsValidCluster(cluster))
                {
                    entry.Chance = RecoveryChance.Unsupported;
                    entry.Note = "The first cluster was overwritten and recovery is not possible.";
                    continue;
                }

                if (!deletedDir)
                {
                    // The chain is cut at the size-derived count, and touching clusters are merged
                    // into longer extents.
                    foreach (long n in GetChain(cluster, want))
                    {
                        entry.Extents.Add(new Extent(ClusterOffset(n), ClusterSize, false));
                    }

                    MergeExtents(entry.Extents);
                    continue;
                }

                entry.Extents.Add(new Extent(ClusterOffset(cluster), want * ClusterSize, false));
                long overwritten = 0;
                // Counts clusters in the run that lie outside the volume or are now allocated.
                // Example: 1 of 4 gives Partial and a note of 25%; all 4 give Overwritten.
                for (long n = cluster; n < cluster + want; n++)
                {
                    if (!IsValidCluster(n) || (n < _fat.Length && _fat[n] != 0))
                    {
                        overwritten++;
                    }
                }

                if (overwritten > 0)
                {
                    entry.Chance = overwritten == want ? RecoveryChance.Overwritten : RecoveryChance.Partial;
                    entry.Note =
                        $"{100.0 * overwritten / want:F0}% of the file's clusters have been reused.";
                }
            }
        }
    }

    private static bool LooksLikeDirectory(byte[] data)
    {
        for (int p = 0; p + 32 <= data.Length; p += 32)
        {
            // An end marker counts only if at least one entry comes before it; an empty cluster is
            // not taken as directory data.
            if (data[p] == 0)
            {
                return p > 0;
            }

            byte attr = data[p + 11];
            // Any non-long-name entry with attribute bit 0x40 or 0x80 set rejects the cluster.
            if (attr != 0x0F && (attr & 0xC0) != 0)
            {
                return false;
            }
        }

        return true;
    }

    internal static void MergeExtents(List<Extent> extents)
    {
        // Walks backward so that removing index i never shifts entries still to be visited. Only
        // neighbours in list order are joined, and sparse extents are never merged.
        for (int i = extents.Count - 1; i > 0; i--)
        {
            if (extents[i - 1].Offset + extents[i - 1].Length == extents[i].Offset && extents[i].Sparse == extents[i - 1].Sparse && !extents[i].Sparse)
            {
                // Example: (1000, 2048) followed by (3048, 2048) becomes (1000, 4096).
                extents[i - 1] = new Extent(extents[i - 1].Offset, extents[i - 1].Length + extents[i].Length, false);
                extents.RemoveAt(i);
            }
        }
    }

    /// <summary>Copies a file's content to a destination stream.</summary>
    public long CopyContent(FsEntry e, Stream dest, CancellationToken ct = default) =>
        e.IsDirectory
            ? 0
            : FileSystemExtensions.CopyExtents(Volume, e.Extents, e.Size, dest, ct);
}
