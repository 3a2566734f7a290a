/*
 * Reads a VMware sparse extent file as a block device of 512-byte sectors. The constructor parses
 * a COWD or KDMV header, following a KDMV footer if there is one, and loads the grain directory.
 * ReadAt splits each request at grain boundaries and finds each grain's entry through GrainTable,
 * which loads tables on demand and caches them. Each grain is then filled from the parent, with
 * zeros, with raw bytes, or from a decompressed copy kept in a one-grain cache. Every seek and
 * read in ReadAt runs under a lock on the shared stream. Dispose closes both the file and the
 * parent.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace AldeRex.Disk;

// VMware sparse extents, KDMV (hosted sparse) and COWD, read through a table of
// grain offsets in 512-byte sectors. Grain tables are loaded on demand; grains
// that are not allocated come from the parent or read as zeros.
public sealed class VmdkSparseSource : IBlockSource
{
    public const uint SparseMagic = 0x564D444B; // 'KDMV' little-endian
    public const uint CowdMagic = 0x44574F43; // 'COWD' little-endian

    readonly FileStream file;
    readonly IBlockSource? parentSource;
    readonly long grainBytes; // grain bytes
    /// <summary>
    /// Level-one entries: the sector offset of each grain table, where 0 means no table exists.
    /// </summary>
    readonly uint[] directory;
    readonly Dictionary<uint, uint[]> tableCache = new();
    /// <summary>
    /// Number of entries in every grain table; COWD always uses 4096.
    /// </summary>
    readonly int tableEntries;
    readonly bool compressed; // zlib-compressed grains
    readonly bool isCowd; // COWD: sector 1 is a real grain, not a zero marker
    byte[]? cachedGrain;
    /// <summary>
    /// uint.MaxValue means no grain is cached yet.
    /// </summary>
    uint cachedSector = uint.MaxValue;
    readonly string name;
    public string Name => name;
    readonly long length;
    public long Length => length;
    public int SectorSize => 512;

    // The text descriptor a sparse image carries inside the extent file.
    public static string? EmbeddedDescriptor(string path)
    {
        using var fs = File.OpenRead(path);
        var h = new byte[512];
        if (fs.Read(h) < 512) return null;
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(h);
        if (magic == CowdMagic) // COWD: text stored in the header from offset 32
        {
            // The header buffer is 512 bytes, so at most 480 bytes are read from offset 32, and
            // the text stops at the first NUL.
            string s = System.Text.Encoding.ASCII.GetString(h, 32, Math.Min(1024, h.Length - 32)).Split('\0')[0];
            return s.Length > 0 ? Messages.CE() + s + Messages.aW() : null;
        }
        if (magic != SparseMagic) return null;
        // Header offsets 28 and 36 hold the descriptor's start and size in sectors; the checks
        // below reject sizes over 1 MiB or past end of file before any buffer is allocated.
        long dOff = (long)BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(28)) * 512;
        long dLen = (long)BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(36)) * 512;
        if (dOff <= 0 || dLen <= 0 || dLen > 1 << 20 || dOff + dLen > fs.Length) return null;
        var d = new byte[dLen];
        fs.Position = dOff; fs.ReadExactly(d);
        return System.Text.Encoding.ASCII.GetString(d).Split('\0')[0];
    }

    public VmdkSparseSource(string path, IBlockSource? parent = null)
    {
        name = Path.GetFileName(path);
        parentSource = parent;
        file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.RandomAccess);
        try
        {
            var h = new byte[2048];
            file.ReadExactly(h.AsSpan(0, 512));
            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(h);

            if (magic == CowdMagic)
            {
                isCowd = true;
                // COWD header fields are 32-bit sector counts, widened to long before multiplying.
                length = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(12)) * 512L;
                grainBytes = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(16)) * 512L;
                long directoryOffset = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(20)) * 512L;
                int directoryEntries = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(24));
                tableEntries = 4096;
                if (grainBytes <= 0 || grainBytes > Array.MaxLength || directoryEntries <= 0 || directoryOffset <= 0) throw new InvalidDataException(Name + Messages.cm());
                directory = ReadTable(directoryOffset, directoryEntries);
                return;
            }
            if (magic != SparseMagic)
                throw new InvalidDataException(Name + Messages.cN());

            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(8));
            ulong gdOff = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(56));
            if (gdOff == ulong.MaxValue) // footer present: the real header is the second-to-last sector
            {
                file.Position = file.Length - 1024;
                file.ReadExactly(h.AsSpan(0, 512));
                flags = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(8));
                gdOff = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(56));
            }
            // These fields come from whichever header h now holds, the first sector or the
            // footer's copy.
            length = (long)BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(12)) * 512;
            grainBytes = (long)BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(20)) * 512;
            tableEntries = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(44));
            compressed = (flags & 0x10000) != 0;
            if (grainBytes <= 0 || grainBytes > Array.MaxLength || tableEntries <= 0 || length < 0) throw new InvalidDataException(Name + Messages.cn());

            long span = grainBytes * tableEntries;
            // Rounds up: with 64 KiB grains and 512 entries, each table covers 32 MiB, so a 100
            // MiB disk needs 4 directory entries.
            long nLvl1 = length / span + (length % span != 0 ? 1 : 0);
            if (nLvl1 > int.MaxValue) throw new InvalidDataException(Name + Messages.cn());
            directory = ReadTable((long)gdOff * 512, (int)nLvl1);
        }
        // A file that is refused is closed again.
        catch { file.Dispose(); throw; }
    }

    uint[] ReadTable(long at, int count)
    {
        // Bounds are checked against the file length before any buffer is allocated.
        if (at < 0 || count < 0 || at > file.Length || count > (file.Length - at) / 4) throw new EndOfStreamException();
        var buf = new byte[count * 4];
        file.Position = at;
        file.ReadExactly(buf);
        var t = new uint[count];
        for (int i = 0; i < count; i++) t[i] = BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(i * 4));
        return t;
    }

    uint[]? GrainTable(uint lvl1)
    {
        // An out-of-range index or an empty entry yields null, which ReadAt treats as an
        // unallocated grain.
        if (lvl1 >= directory.Length || directory[lvl1] == 0) return null;
        if (tableCache.TryGetValue(lvl1, out var t)) return t;
        t = ReadTable((long)directory[lvl1] * 512, tableEntries);
        // Once the cache exceeds 4096 tables it is emptied completely, and then the new table is
        // added.
        if (tableCache.Count > 4096) tableCache.Clear(); // cache guard for very large images
        tableCache[lvl1] = t;
        return t;
    }

    public int ReadAt(long offset, Span<byte> into)
    {
        if (offset >= Length) return 0;
        // Reads are clamped to the disk length, so the count is short only at the end of the disk.
        int want = (int)Math.Min(into.Length, Length - offset);
        int done = 0;
        lock (file)
        {
            while (done < want)
            {
                long pos = offset + done;
                // Example with 64 KiB grains: pos 70000 gives grain 1 and inGrain 4464. Each pass
                // of the loop then stays within that grain, up to 61072 bytes.
                long grain = pos / grainBytes;
                long inGrain = pos % grainBytes;
                int n = (int)Math.Min(want - done, grainBytes - inGrain);
                var table = GrainTable((uint)(grain / tableEntries));
                uint sector = table == null ? 0u : table[grain % tableEntries];
                var slice = into.Slice(done, n);
                if (sector == 0)
                {
                    // The parent is read at the same disk offset, so this image shows through the
                    // parent wherever it has no grain.
                    if (parentSource != null) parentSource.ReadExactly(pos, slice);
                    else slice.Clear();
                }
                else if (sector == 1 && !isCowd) // sparse VMDK zero-marker
                {
                    slice.Clear();
                }
                else if (!compressed)
                {
                    file.Position = (long)sector * 512 + inGrain;
                    file.ReadExactly(slice);
                }
                else
                {
                    // The cache is keyed by grain sector, so further reads inside the same grain
                    // skip decompression.
                    if (cachedSector != sector) // single-grain cache: compressed grains, cluster-sequential workload
                    {
                        // Only the size field at offset 8 of the 12-byte marker is used; the zlib
                        // data follows the marker directly.
                        var marker = new byte[12];
                        file.Position = (long)sector * 512;
                        file.ReadExactly(marker);
                        uint packedSize = BinaryPrimitives.ReadUInt32LittleEndian(marker.AsSpan(8));
                        // Checked before the cast and the allocation, so the size cannot exceed
                        // the remaining file.
                        if (packedSize > file.Length - file.Position) throw new EndOfStreamException();
                        int size = (int)packedSize;
                        var packed = new byte[size];
                        file.ReadExactly(packed);
                        using var z = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
                        var unpacked = new byte[grainBytes];
                        int got = 0;
                        // Read can return fewer bytes than asked, so the loop continues until the
                        // grain is full or the stream ends. If the stream ends early, the rest of
                        // the grain stays zero.
                        for (int r; got < unpacked.Length && (r = z.Read(unpacked, got, unpacked.Length - got)) > 0; got += r) { }
                        cachedGrain = unpacked; cachedSector = sector;
                    }
                    cachedGrain!.AsSpan((int)inGrain, n).CopyTo(slice);
                }
                done += n;
            }
        }
        return want;
    }

    /// <summary>
    /// The parent passed to the constructor is owned by this source and is closed with it.
    /// </summary>
    public void Dispose() { file.Dispose(); parentSource?.Dispose(); }
}
