/*
 * Opens a VHDX disk image for reading and serves it as a flat byte range, sending unheld sectors
 * to a parent source or filling them with zeros. Parse checks the file signature, picks the header
 * copy with the higher sequence number, and finds the BAT and metadata regions from a region
 * table. From the metadata it reads the block size, virtual size, sector size, differencing flag
 * and parent locator strings. The constructor loads the BAT into memory, and ReadAt maps each
 * offset through it. Within a lock on the shared stream, ReadAt reads from the file, from the
 * parent (through Bitmap for partly present blocks) or writes zeros.
 */
using System.Buffers.Binary;

namespace AldeRex.Disk;

/// <summary>
/// VHDX image, optionally differencing. Reads BAT-indexed payload blocks, falls to the parent for sectors the image
/// does not hold, and zero-fills where there is no parent to ask.
/// </summary>
public sealed class VhdxSource : IBlockSource
{
    private static readonly Guid BatRegion = new(Messages.cj());
    private static readonly Guid MetadataRegion = new(Messages.cK());
    private static readonly Guid LogicalSectorSizeItem = new(Messages.cl());
    private static readonly Guid VirtualDiskSizeItem = new(Messages.cL());
    private static readonly Guid FileParametersItem = new(Messages.ck());
    private static readonly Guid ParentLocatorItem = new(Messages.cM());

    /// <summary>Identity that ties a child to its parent, for mismatch detection and child discovery.</summary>
    public sealed record Info(bool Differencing, string OwnId, string? ParentId, IReadOnlyList<string> ParentHints, bool LogPending);

    private readonly FileStream _fs;
    private readonly IBlockSource? _parent;
    /// <summary>
    /// Raw 64-bit BAT entries: the low 3 bits hold the block state and the bits from 20 up hold the
    /// file offset in MB.
    /// </summary>
    private readonly ulong[] _bat;
    /// <summary>
    /// _chunkRatio is the count of payload blocks per sector-bitmap block, e.g. 2^23 * 512 / 32 MB
    /// = 128.
    /// </summary>
    private readonly long _blockSize, _chunkRatio;
    private readonly int _logicalSector;
    public string Name { get; }
    public long Length { get; }
    public int SectorSize => _logicalSector;
    public bool LogPending { get; }

    private sealed record ImageParams(long BatOffset, int BatLength, uint BlockSize, ulong VirtualSize, uint SectorSize,
        bool Differencing, Guid DiskId, bool LogPending, Dictionary<string, string> ParentLocators);

    /// <summary>Walk the VHDX metadata tree: signature, double-buffered header pick, region table, metadata items.</summary>
    private static ImageParams Parse(FileStream fs, string path)
    {
        // Fetch can return fewer bytes than asked, so each later check tests the buffer length
        // before slicing.
        if (!Fetch(0L, 8).AsSpan().SequenceEqual("vhdxfile"u8)) throw new InvalidDataException(path + Messages.cF());
        var best = Guid.Empty;
        ulong bestSeq = 0;
        var logPending = false;
        foreach (var at in new long[] { 64 * 1024, 128 * 1024 })
        {
            var h = Fetch(at, 4 * 1024);
            if (h.Length < 80 || !h.AsSpan(0, 4).SequenceEqual("head"u8)) continue;
            var seq = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(8));
            // A tie goes to the later copy, so two valid headers with sequence 0 still yield the
            // second one's id. A nonzero GUID at byte 48 marks a pending log.
            if (seq >= bestSeq) { bestSeq = seq; best = new Guid(h.AsSpan(32, 16)); logPending = new Guid(h.AsSpan(48, 16)) != Guid.Empty; }
        }
        long batOffset = 0, metaOffset = 0; int batLength = 0, metaLength = 0;
        // Both region table copies are tried; the second is read only if the first lacks the BAT
        // or metadata row.
        foreach (var at in new long[] { 192 * 1024, 256 * 1024 })
        {
            var t = Fetch(at, 64 * 1024);
            if (t.Length < 16 || !t.AsSpan(0, 4).SequenceEqual("regi"u8)) continue;
            var count = (int)BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(8));
            // Rows are 32 bytes after a 16-byte table header; the loop stops early rather than
            // read past a short buffer.
            for (var i = 0; i < count && 16 + (i + 1) * 32 <= t.Length; i++)
            {
                var row = t.AsSpan(16 + i * 32, 32);
                var guid = new Guid(row[..16]);
                var rOff = (long)BinaryPrimitives.ReadUInt64LittleEndian(row[16..]);
                var rLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(row[24..]);
                if (guid == BatRegion) { batOffset = rOff; batLength = rLen; }
                if (guid == MetadataRegion) { metaOffset = rOff; metaLength = rLen; }
            }
            if (batOffset > 0 && metaOffset > 0) break;
        }
        if (batOffset == 0 || metaOffset == 0) throw new InvalidDataException(path + Messages.cf());
        // The read size is kept between 64 KB and 16 MB whatever the region length claims.
        var meta = Fetch(metaOffset, Math.Clamp(metaLength, 64 * 1024, 16 * 1024 * 1024));
        if (meta.Length < 32 || !meta.AsSpan(0, 8).SequenceEqual("metadata"u8)) throw new InvalidDataException(path + Messages.cG());
        int entries = BinaryPrimitives.ReadUInt16LittleEndian(meta.AsSpan(10));
        uint blockSize = 0, logicalSector = 512;
        ulong virtualSize = 0;
        var differencing = false;
        var locator = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < entries && 32 + (i + 1) * 32 <= meta.Length; i++)
        {
            var row = meta.AsSpan(32 + i * 32, 32);
            var itemId = new Guid(row[..16]);
            int off = (int)BinaryPrimitives.ReadUInt32LittleEndian(row[16..]), len = (int)BinaryPrimitives.ReadUInt32LittleEndian(row[20..]);
            // Item offsets are relative to the metadata region start. Items that fall outside the
            // buffer, allowing at least 8 bytes, are skipped without error.
            if (off + Math.Max(len, 8) > meta.Length) continue;
            var it = meta.AsSpan(off);
            // Bit 1 of the flags byte after the block size marks a differencing image.
            if (itemId == FileParametersItem) { blockSize = BinaryPrimitives.ReadUInt32LittleEndian(it); differencing = (it[4] & 2) != 0; }
            if (itemId == VirtualDiskSizeItem) virtualSize = BinaryPrimitives.ReadUInt64LittleEndian(it);
            if (itemId == LogicalSectorSizeItem) logicalSector = BinaryPrimitives.ReadUInt32LittleEndian(it);
            if (itemId == ParentLocatorItem && len >= 20)
            {
                var loc = it[..len];
                // The locator has a 20-byte header with the entry count at byte 18, followed by
                // 12-byte entries of key/value offsets and lengths into the locator.
                int count = BinaryPrimitives.ReadUInt16LittleEndian(loc[18..]);
                for (int k = 0; k < count && 20 + (k + 1) * 12 <= len; k++)
                {
                    var e = loc.Slice(20 + k * 12, 12);
                    int keyOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(e), valOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(e[4..]);
                    int keyLen = BinaryPrimitives.ReadUInt16LittleEndian(e[8..]), valLen = BinaryPrimitives.ReadUInt16LittleEndian(e[10..]);
                    if (keyOff + keyLen > len || valOff + valLen > len) continue;
                    // Keys and values are UTF-16LE. A repeated key keeps its last value, and
                    // lookups ignore case.
                    locator[System.Text.Encoding.Unicode.GetString(loc.Slice(keyOff, keyLen))] = System.Text.Encoding.Unicode.GetString(loc.Slice(valOff, valLen));
                }
            }
        }
        if (blockSize == 0 || virtualSize == 0) throw new InvalidDataException(path + Messages.cg());
        // block size is a power of two from 1 MB to 256 MB, logical sectors are 512 or 4096 bytes
        if (blockSize < 1024 * 1024 || blockSize > 256 * 1024 * 1024 || (blockSize & (blockSize - 1)) != 0
            || logicalSector is not (512 or 4096) || batLength < 0)
            throw new InvalidDataException(path + Messages.cg());
        return new ImageParams(batOffset, batLength, blockSize, virtualSize, logicalSector, differencing, best, logPending, locator);

        byte[] Fetch(long offset, int size)
        {
            var buffer = new byte[size];
            fs.Position = offset;
            int got = fs.Read(buffer);
            // On a short read the buffer is cut to the bytes actually returned.
            if (got < size) Array.Resize(ref buffer, Math.Max(got, 0));
            return buffer;
        }
    }

    /// <summary>Enough of a child's header to verify it names the parent handed to it.</summary>
    public static Info Probe(string path)
    {
        using var fs = File.OpenRead(path);
        var h = Parse(fs, Path.GetFileName(path));
        var hints = new List<string>();
        // Hints keep this key order and drop empty values.
        foreach (var key in new[] { Messages.cH(), Messages.ch(), Messages.cI() })
            if (h.ParentLocators.TryGetValue(key, out var v) && v.Length > 0) hints.Add(v);
        // The parent id is passed through Guid parsing, so it has the same text form as OwnId. It
        // is null if it is absent or unparseable.
        string? parentId = h.ParentLocators.TryGetValue(Messages.ci(), out var p) && Guid.TryParse(p, out var g) ? g.ToString() : null;
        return new Info(h.Differencing, h.DiskId.ToString(), parentId, hints, h.LogPending);
    }

    public VhdxSource(string path, IBlockSource? parent = null)
    {
        Name = Path.GetFileName(path);
        _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, FileOptions.RandomAccess);
        ImageParams h;
        try { h = Parse(_fs, Name); }
        catch { _fs.Dispose(); throw; }
        if (h.Differencing && parent is null) { _fs.Dispose(); throw new NotSupportedException(Name + Messages.cJ()); }
        // A parent handed to a non-differencing image is not kept, so Dispose will not dispose it
        // either.
        _parent = h.Differencing ? parent : null;
        _blockSize = h.BlockSize; Length = (long)h.VirtualSize; _logicalSector = (int)h.SectorSize;
        LogPending = h.LogPending;
        // payload blocks interleaved with one sector-bitmap block per chunk
        _chunkRatio = (long)(((ulong)1 << 23) * h.SectorSize) / h.BlockSize;
        // The BAT read is capped at the bytes left in the file. Dividing by 8 below drops any
        // partial trailing entry.
        var raw = new byte[(int)Math.Min(h.BatLength, Math.Max(0L, _fs.Length - h.BatOffset))];
        _fs.Position = h.BatOffset; int got = _fs.Read(raw);
        _bat = new ulong[got / 8];
        for (int i = 0; i < _bat.Length; i++) _bat[i] = BinaryPrimitives.ReadUInt64LittleEndian(raw.AsSpan(i * 8));
    }

    /// <summary>
    /// Bitmaps are keyed by chunk index; the cache is touched only under the lock taken in ReadAt.
    /// </summary>
    private readonly Dictionary<long, byte[]> _bitmapCache = new();

    /// <summary>
    /// Loads the sector bitmap for a chunk, or returns null when its bitmap block is not fully
    /// present. Its BAT slot follows that chunk's payload entries, e.g. chunk 0 with ratio 128 uses
    /// index 128.
    /// </summary>
    private byte[]? Bitmap(long chunk)
    {
        if (_bitmapCache.TryGetValue(chunk, out var map)) return map;
        long bi = chunk * (_chunkRatio + 1) + _chunkRatio;
        ulong entry = bi < _bat.Length ? _bat[bi] : 0;
        if ((entry & 7) != 6) return null;
        map = new byte[1 << 20];            // fixed 1 MB bitmap block
        _fs.Position = (long)(entry >> 20) * 1024 * 1024;
        _fs.ReadExactly(map);
        // Once more than 16 maps are held, the whole cache is emptied instead of evicting one
        // entry.
        if (_bitmapCache.Count > 16) _bitmapCache.Clear();
        _bitmapCache[chunk] = map;
        return map;
    }

    public int ReadAt(long offset, Span<byte> into)
    {
        if (offset >= Length) return 0;
        // Reads are clamped to the virtual length, and the clamped count is returned even where
        // bytes came from zero-fill.
        int want = (int)Math.Min(into.Length, Length - offset);
        int done = 0;
        // The lock serializes the shared stream position and the bitmap cache across callers.
        lock (_fs)
        {
        while (done < want)
        {
            long pos = offset + done;
            long block = pos / _blockSize, within = pos % _blockSize;
            // Each pass covers at most the rest of one payload block, so a read spanning blocks
            // resolves each BAT entry separately.
            int chunk = (int)Math.Min(want - done, _blockSize - within);
            long bi = block + block / _chunkRatio;    // sector-bitmap blocks interleave the payload
            ulong entry = bi < _bat.Length ? _bat[bi] : 0;
            int state = (int)(entry & 7);
            long fileOffset = (long)(entry >> 20) * 1024 * 1024;   // FileOffsetMB
            var dest = into.Slice(done, chunk);
            if (state == 6 && fileOffset > 0)                                    // FullyPresent
            {
                _fs.Position = fileOffset + within;
                _fs.ReadExactly(dest);
            }
            else if (state == 7 && fileOffset > 0 && _parent is not null) // PartiallyPresent: per-sector
            {
                var map = Bitmap(block / _chunkRatio);
                // First bitmap bit for this block. With 32 MB blocks and 512-byte sectors, block
                // 130 gives 130 % 128 * 65536 = 131072.
                long sector0 = block % _chunkRatio * (_blockSize / _logicalSector);
                for (int k = 0; k < chunk;)
                {
                    long s = sector0 + (within + k) / _logicalSector;
                    bool have = map is not null && (map[s >> 3] & (1 << (int)(s & 7))) != 0;
                    // group runs of same origin
                    int run = Math.Min(chunk - k, _logicalSector - (int)((within + k) % _logicalSector));
                    while (k + run < chunk)
                    {
                        long s2 = sector0 + (within + k + run) / _logicalSector;
                        bool have2 = map is not null && (map[s2 >> 3] & (1 << (int)(s2 & 7))) != 0;
                        if (have2 != have) break;
                        run = Math.Min(chunk - k, run + _logicalSector);
                    }
                    var slice = dest.Slice(k, run);
                    if (have) { _fs.Position = fileOffset + within + k; _fs.ReadExactly(slice); }
                    else _parent.ReadExactly(pos + k, slice);
                    k += run;
                }
            }
            else if (state is 0 or 1 or 3 && _parent is not null)
                _parent.ReadExactly(pos, dest);
            else dest.Clear();
            done += chunk;
        }
        }
        return want;
    }

    public void Dispose()
    {
        // The kept parent is owned by this source and disposed with it.
        _fs.Dispose(); _parent?.Dispose();
    }
}
