/*
 * Opens an exFAT volume from its boot sector, loads the FAT into memory, then walks the directory
 * tree from the root cluster and builds FsEntry nodes with extents for live and deleted files.
 * Open runs the constructor, which reads geometry and the FAT, and then Collect, which also picks
 * up the Allocation Bitmap and volume label from the root directory. Chain lists clusters either
 * by following the FAT or by assuming a contiguous run, and ReadStream reads them into directory
 * bytes. Deleted files are rated against the bitmap, and CopyContent later streams their extents
 * out.
 */
using System.Buffers.Binary;
using System.Text;
using AldeRex.Disk;

namespace AldeRex.FileSystems;

/// <summary>Reader for exFAT. Deleted entries are followed via their first cluster and size; where the
/// FAT chain falls short they are taken as contiguous, and the Allocation Bitmap rates their chance.</summary>
public sealed class ExFatFileSystem : IFileSystem
{
    public string Kind => "exFAT";
    public string Label { get; private set; } = "";
    public IBlockSource Volume { get; }
    public long ClusterSize { get; }
    public FsEntry Root { get; } = new() { Id = 0, IsDirectory = true };
    public FsEntry LostFiles { get; } = new() { Id = -1, Name = "Lost files", IsDirectory = true };
    public IReadOnlyList<string> Notes => _notes;
    readonly List<string> _notes = [];

    readonly long _fatOffset, _heap, _heapClusters;
    readonly uint _rootCluster;
    uint[] _fat = [];
    byte[]? _bitmap;

    public static bool Detect(ReadOnlySpan<byte> b) => b.Length >= 512 && b.Slice(3, 8).SequenceEqual("EXFAT   "u8);

    /// <summary>
    /// Root is 0 and lost files -1, so starting at 1 gives each collected entry a distinct positive
    /// id.
    /// </summary>
    long _nextId = 1;
    private ExFatFileSystem(IBlockSource v, byte[] boot)
    {
        Volume = v;
        // Bytes 108 and 109 are powers of two for bytes per sector and sectors per cluster; 9 and
        // 3 give 512-byte sectors and 4096-byte clusters, and the sum limit caps clusters at 32
        // MiB.
        if (boot[108] is < 9 or > 12 || boot[108] + boot[109] > 25)
            throw new InvalidDataException("Unsupported exFAT sector or cluster size.");
        var bytesPerSector = 1 << boot[108];
        ClusterSize = (long)bytesPerSector << boot[109];
        // The fields at 80, 84 and 88 count sectors, while the cluster count and root cluster are
        // taken as they are.
        _fatOffset = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(80)) * bytesPerSector;
        var fatLen = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(84)) * bytesPerSector;
        _heap = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(88)) * bytesPerSector;
        _heapClusters = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(92));
        _rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(96));
        // The read is capped by the stated FAT length, by 4 bytes for each heap cluster plus two
        // reserved entries, and by 512 MiB, so Chain must check indexes against _fat.Length.
        var fatBytes = v.Read(_fatOffset, (int)Math.Min(fatLen, Math.Min((_heapClusters + 2L) * 4, 512L * 1024 * 1024)));
        _fat = new uint[fatBytes.Length / 4];
        for (var i = 0; i < _fat.Length; i++) _fat[i] = BinaryPrimitives.ReadUInt32LittleEndian(fatBytes.AsSpan(i * 4));
    }

    public static ExFatFileSystem Open(IBlockSource vol, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var boot = vol.Read(0, 512);
        if (!Detect(boot)) throw new InvalidDataException("Not exFAT.");
        var fs = new ExFatFileSystem(vol, boot);
        progress?.Report("Traversing the directory tree…");
        // Length 0 lets ReadStream follow the root chain for up to 4096 clusters.
        fs.Collect(fs.Root, fs.ReadStream(fs._rootCluster, 0, false), false, 0, ct);
        return fs;
    }

    /// <summary>
    /// The heap starts at cluster 2: with the heap at 1 MiB and 4096-byte clusters, cluster 5 lies
    /// at 1 MiB plus 12288.
    /// </summary>
    long ClusterOffset(long c) => _heap + (c - 2) * ClusterSize;
    bool ValidCluster(long c) => c >= 2 && c < _heapClusters + 2;

    // Without a FAT chain the clusters are taken as contiguous.
    List<long> Chain(uint start, long clustersWanted, bool noFat)
    {
        var res = new List<long>();
        if (!ValidCluster(start)) return res;
        if (noFat)
        {
            for (long c = start; c < start + clustersWanted && ValidCluster(c); c++) res.Add(c);
            return res;
        }
        var seen = new HashSet<long>();
        var cur = (long)start;
        // The seen set stops FAT loops, and one cluster is still returned when zero are wanted.
        while (ValidCluster(cur) && seen.Add(cur) && res.Count < Math.Max(clustersWanted, 1))
        {
            res.Add(cur);
            if (cur >= _fat.Length) break;
            var next = _fat[cur];
            // Values below 2 and from 0xFFFFFFF7 up, which include the end-of-chain mark, end the
            // chain.
            if (next is < 2 or >= 0xFFFFFFF7) break;
            cur = next;
        }
        return res;
    }

    // Tolerates unreadable clusters by filling them with zeroes.
    byte[] ReadStream(uint cluster, long length, bool noFat)
    {
        // Rounds up: 10000 bytes with 4096-byte clusters wants 3 clusters; the count is then
        // capped so the buffer fits one array.
        var want = length > 0 ? (length + ClusterSize - 1) / ClusterSize : 4096;
        want = Math.Min(want, Array.MaxLength / ClusterSize);
        var clusters = Chain(cluster, want, noFat);
        var buf = new byte[clusters.Count * ClusterSize];
        for (var i = 0; i < clusters.Count; i++)
            Volume.ReadTolerant(ClusterOffset(clusters[i]), buf.AsSpan((int)(i * ClusterSize), (int)ClusterSize));
        return buf;
    }

    static DateTime? DosTime(uint v)
    {
        if (v == 0) return null;
        try
        {
            // From high bits down: years since 1980, month, day, hour, minute, and seconds in
            // two-second units.
            return new DateTime(1980 + (int)(v >>> 25), (int)(v >>> 21 & 0xF), (int)(v >>> 16 & 0x1F), (int)(v >>> 11 & 0x1F), (int)(v >>> 5 & 0x3F), (int)(v & 0x1F) * 2);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null; // garbage from reconstructed entries
        }
    }

    /// <summary>
    /// A missing bitmap or a cluster past its end counts as allocated; cluster 10 maps to bit 0 of
    /// byte 1.
    /// </summary>
    bool IsAllocated(long c) => _bitmap == null || (c - 2) >> 3 >= _bitmap.Length || (_bitmap[(c - 2) >> 3] & (1 << (int)((c - 2) & 7))) != 0;

    void Collect(FsEntry d, byte[] dir, bool noFat, int depth, CancellationToken ct)
    {
        if (depth > 64) return;
        ct.ThrowIfCancellationRequested();
        for (var i = 0; i + 32 <= dir.Length; i += 32)
        {
            var t = dir[i];
            // A zero type byte ends the directory.
            if (t == 0) break;
            if (t == 0x81 && depth == 0) // bitmap
            {
                var cl = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(i + 20));
                var sz = (long)BinaryPrimitives.ReadUInt64LittleEndian(dir.AsSpan(i + 24));
                // Taken only from the root; deleted files collected before this entry get no
                // rating.
                var bitmapBytes = ReadStream(cl, sz, false);
                _bitmap = bitmapBytes[..(int)Math.Min(Math.Max(sz, 0), bitmapBytes.Length)];
                continue;
            }
            if (t == 0x83 && depth == 0) // label
            {
                var n = dir[i + 1];
                Label = Encoding.Unicode.GetString(dir, i + 2, Math.Min((int)n, 11) * 2);
                continue;
            }
            // 0x05 is 0x85 with the in-use bit cleared; children of a deleted directory count as
            // deleted because the caller passes deleted as noFat.
            if (t is not (0x05 or 0x85)) continue;
            var deleted = t == 0x05 || noFat;
            var secondary = dir[i + 1];
            // A set needs a stream extension and at least one name entry, and must fit in the
            // buffer.
            if (secondary < 2 || i + (secondary + 1) * 32 > dir.Length) continue;
            var stream = dir.AsSpan(i + 32, 32);
            if (stream[0] is not (0x40 or 0xC0)) continue;
            var attr = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(i + 4));
            var nameLen = stream[3];
            var sb = new StringBuilder();
            // Each name entry holds 15 UTF-16 characters; the result is cut to the length given in
            // the stream entry.
            for (var s = 2; s <= secondary && sb.Length < nameLen; s++)
            {
                var e = dir.AsSpan(i + s * 32, 32);
                if (e[0] is not (0x41 or 0xC1)) break;
                sb.Append(Encoding.Unicode.GetString(e.Slice(2, 30)));
            }
            var name = sb.ToString()[..Math.Min(nameLen, sb.Length)];
            // Set when the data is contiguous and the FAT holds no chain for it.
            var noChainFlag = (stream[1] & 2) != 0;
            var cluster = BinaryPrimitives.ReadUInt32LittleEndian(stream[20..]);
            var size = (long)BinaryPrimitives.ReadUInt64LittleEndian(stream[24..]);
            var isDir = (attr & 0x10) != 0;
            var entry = new FsEntry
            {
                Id = _nextId++, Name = name, IsDirectory = isDir, Deleted = deleted, Size = isDir ? 0 : size,
                Parent = d, Created = DosTime(BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(i + 8))),
                Modified = DosTime(BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(i + 12))),
                Accessed = DosTime(BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(i + 16)))
            };
            d.Children.Add(entry);
            // Skips the secondary entries; the loop step then moves past the whole set.
            i += secondary * 32;
            // Nameless entries stay listed but are not followed.
            if (name.Length == 0) continue;
            var clusterCount = (size + ClusterSize - 1) / ClusterSize;
            if (isDir)
            {
                if (ValidCluster(cluster)) Collect(entry, ReadStream(cluster, size, noChainFlag || deleted), deleted, depth + 1, ct);
                continue;
            }
            if (size == 0) continue;
            var clusters = Chain(cluster, clusterCount, noChainFlag);
            // A deleted file's FAT entries may be cleared, so a short chain is redone as a
            // contiguous run.
            if (clusters.Count < clusterCount && deleted) clusters = Chain(cluster, clusterCount, true);
            foreach (var c in clusters) entry.Extents.Add(new Extent(ClusterOffset(c), ClusterSize));
            FatFileSystem.MergeExtents(entry.Extents);
            if (deleted && _bitmap != null)
            {
                // A deleted file's clusters still marked allocated have likely been reused: all of
                // them rates Overwritten, some rates Partial, none keeps the default.
                var allocated = clusters.Count(IsAllocated);
                // With 3 of 4 clusters allocated the file rates Partial with the note "75% vs
                // metadata".
                if (allocated > 0)
                {
                    entry.Chance = allocated == clusters.Count ? RecoveryChance.Overwritten : RecoveryChance.Partial;
                    entry.Note = $"{100.0 * allocated / Math.Max(1, clusters.Count):F0}% vs metadata";
                }
            }
        }
    }

    /// <summary>
    /// Copies at most Size bytes and returns how many were written as zeroes because they could not
    /// be read.
    /// </summary>
    public long CopyContent(FsEntry e, Stream dest, CancellationToken ct = default) =>
        e.IsDirectory ? 0 : FileSystemExtensions.CopyExtents(Volume, e.Extents, e.Size, dest, ct);
}
