/*
 * Exposes a VHD file as a read-only block source. The footer gives the virtual length and the disk
 * type. Fixed images map offsets straight onto the file. Dynamic and differencing images load the
 * block allocation table (BAT) once in the constructor, and ReadAt then turns each offset into a
 * block, a position inside it and a file location. Probe reads only the own ID, the parent ID and
 * the parent name hints, so a caller can find the parent before building the child with it;
 * disposing the child also disposes that parent.
 */
using System.Buffers.Binary;
using System.Text;

namespace AldeRex.Disk;

/// <summary>
/// VHD-Datei als Blockquelle (nur lesend).
///
/// Fixed: Rohdaten + 512-Byte-Footer. Dynamic/Differencing: BAT, je Block eine
/// Sektor-Bitmap vorn. Bei Differencing kommen nicht belegte Sektoren aus dem Parent.
/// </summary>
public sealed class VhdSource : IBlockSource
{
    /// <summary>
    /// One stream serves every read; ReadAt sets Position and reads inside lock(fs), so concurrent
    /// calls cannot mix their seeks and reads.
    /// </summary>
    private readonly FileStream fs;
    private readonly bool dynamic;
    private readonly IBlockSource? parent;                  // nur Differencing-Kette
    private readonly int block, bitmap;                     // Dynamic
    private readonly uint[] bat = Array.Empty<uint>();
    private byte[]? bitmapCache;                            // Bitmap des zuletzt gelesenen Blocks
    /// <summary>
    /// -1 means no bitmap is cached yet; the cache holds the bitmap of block cachedBlock only.
    /// </summary>
    private int cachedBlock = -1;
    public string Name { get; }
    public long Length { get; }
    public int SectorSize => 512;

    public sealed record Info(bool Differencing, string OwnId, string? ParentId, IReadOnlyList<string> ParentHints);

    /// <summary>
    /// Eigene ID und Parent-ID als Hex ohne Bindestriche.
    /// Nicht-differencing → Hints leer, Parent nicht anfassen.
    /// </summary>
    public static Info Probe(string path)
    {
        using var fs = File.OpenRead(path);
        byte[] f = Footer(fs);
        string own = Convert.ToHexString(f.AsSpan(68, 16));
        // Disk type 4 (differencing) at footer offset 60 is the only case that reads the dynamic
        // header; any other type returns no parent and empty hints.
        if (BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(60)) != 4)
            return new(false, own, null, Array.Empty<string>());
        byte[] hdr = new byte[1024];                        // Dynamic-Header inkl. Parent-Name (UTF-16 BE)
        fs.Position = (long)BinaryPrimitives.ReadUInt64BigEndian(f.AsSpan(16));
        fs.ReadExactly(hdr);
        if (!hdr.AsSpan(0, 8).SequenceEqual("cxsparse"u8))
            throw new InvalidDataException(Path.GetFileName(path) + " beschädigt");
        var hints = new List<string>();
        // Eight parent locator entries of 24 bytes each start at header offset 576, with the code
        // at 0, the length at 8 and the file offset at 16; only W2ku/W2ru entries of 1 to 4096
        // bytes lying wholly inside the file are read.
        for (int i = 0; i < 8; i++)
        {
            var l = hdr.AsSpan(576 + i * 24, 24);
            uint code = BinaryPrimitives.ReadUInt32BigEndian(l), len = BinaryPrimitives.ReadUInt32BigEndian(l[8..]);
            long off = (long)BinaryPrimitives.ReadUInt64BigEndian(l[16..]);
            if ((code == 0x57326B75 /*W2ku*/ || code == 0x57327275 /*W2ru*/) && len > 0 && len <= 4096 && off > 0 && off + len <= fs.Length)
            {
                var name = new byte[len];
                fs.Position = off; fs.ReadExactly(name);
                hints.Add(Encoding.Unicode.GetString(name).TrimEnd('\0'));
            }
        }
        // The big-endian parent name in header bytes 64 to 575 is added last, after any locator
        // paths.
        string uri = Encoding.BigEndianUnicode.GetString(hdr, 64, 512).TrimEnd('\0');
        if (uri.Length > 0) hints.Add(uri);
        return new(true, own, Convert.ToHexString(hdr.AsSpan(40, 16)), hints);
    }

    private static byte[] Footer(FileStream fs)
    {
        // The footer is normally the last 512 bytes; if the cookie is missing there, the copy at
        // offset 0 is tried, and if neither matches the call throws.
        byte[] f = new byte[512];
        fs.Position = fs.Length - 512;
        fs.ReadExactly(f);
        if (!f.AsSpan(0, 8).SequenceEqual("conectix"u8))
        {
            fs.Position = 0;                                    // Footer-Kopie am Dateianfang
            fs.ReadExactly(f);
        }
        if (!f.AsSpan(0, 8).SequenceEqual("conectix"u8))
            throw new InvalidDataException("Footer nicht gefunden");
        return f;
    }

    public VhdSource(string path, IBlockSource? parent = null)
    {
        Name = Path.GetFileName(path);
        // FileShare.ReadWrite lets other processes keep the file open, even for writing, while it
        // is read here.
        fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.RandomAccess);
        try
        {
            byte[] f = Footer(fs);
            Length = (long)BinaryPrimitives.ReadUInt64BigEndian(f.AsSpan(48)); // current_size
            uint type = BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(60));
            if (type == 4 && parent == null) throw new NotSupportedException(Name + " ist Differencing");
            // Parent nur im Differencing-Zweig gebraucht; Differencing ohne Parent wird abgelehnt.
            this.parent = type == 4 ? parent : null;
            // Only types 3 and 4 use the BAT; any other type is read as fixed, with virtual offset
            // equal to file offset.
            dynamic = type is 3 or 4;
            if (!dynamic) return;
            long off = (long)BinaryPrimitives.ReadUInt64BigEndian(f.AsSpan(16));
            byte[] dynamicHeader = new byte[1024];
            fs.Position = off; fs.ReadExactly(dynamicHeader);
            if (!dynamicHeader.AsSpan(0, 8).SequenceEqual("cxsparse"u8))
                throw new InvalidDataException(Name + " beschädigt");
            long batOff = (long)BinaryPrimitives.ReadUInt64BigEndian(dynamicHeader.AsSpan(16));
            uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(dynamicHeader.AsSpan(28));
            uint blockSize = BinaryPrimitives.ReadUInt32BigEndian(dynamicHeader.AsSpan(32));
            // These checks keep the block size a positive multiple of 512 that fits in an int, and
            // bound entryCount by the bytes after batOff, so entries * 4 cannot overflow.
            if (blockSize == 0 || blockSize % 512 != 0 || blockSize > int.MaxValue
                || batOff < 0 || batOff > fs.Length || entryCount > (fs.Length - batOff) / 4)
                throw new InvalidDataException(Name + " beschädigt");
            int entries = (int)entryCount;
            block = (int)blockSize;
            // bitmap = BlockSize/512/8 Bytes, auf volle 512-Byte-Sektoren aufgerundet.
            bitmap = ((block / 512 + 7) / 8 + 511) / 512 * 512;
            byte[] batBytes = new byte[entries * 4];
            fs.Position = batOff; fs.ReadExactly(batBytes);
            bat = new uint[entries];
            for (int i = 0; i < entries; i++) bat[i] = BinaryPrimitives.ReadUInt32BigEndian(batBytes.AsSpan(i * 4));
        }
        // A file that is refused is closed again.
        catch { fs.Dispose(); throw; }
    }

    public int ReadAt(long offset, Span<byte> into)
    {
        if (offset >= Length) return 0;
        // Reads are clipped at the virtual end; an offset at or past Length returns 0.
        int total = (int)Math.Min(into.Length, Length - offset);
        lock (fs)
        {
            // A fixed image uses a single Read, which may return fewer bytes than total.
            if (!dynamic) { fs.Position = offset; return fs.Read(into[..total]); }
            int done = 0;
            while (done < total)
            {
                long at = offset + done;
                long blockIndex = at / block;
                int bi = (int)Math.Min(blockIndex, int.MaxValue), inside = (int)(at % block);
                // want stops at the end of the current block, so each pass touches exactly one BAT
                // entry.
                int want = Math.Min(total - done, block - inside);
                // A block index beyond the BAT counts as unallocated, like an entry of 0xFFFFFFFF.
                uint sector = blockIndex < bat.Length ? bat[bi] : uint.MaxValue;
                var slice = into.Slice(done, want);
                if (sector == uint.MaxValue)                // Block unbelegt
                {
                    if (parent != null) parent.ReadExactly(at, slice);
                    else slice.Clear();
                    done += want;
                    continue;
                }
                // Without a parent the bitmap is skipped, and data starts at sector * 512 +
                // bitmap.
                if (parent == null) { fs.Position = (long)sector * 512 + bitmap + inside; fs.ReadExactly(slice); done += want; continue; }
                // Differencing: Bitmap je Block cachen, gleichartige Sektoren am Stück lesen.
                if (cachedBlock != bi)
                {
                    bitmapCache ??= new byte[bitmap];
                    fs.Position = (long)sector * 512;
                    fs.ReadExactly(bitmapCache);
                    cachedBlock = bi;
                }
                int sub = 0;
                while (sub < want)
                {
                    int bit = (inside + sub) / 512;         // Sektor im Block
                    // Bits run from the most significant bit down: sector 0 of a block is mask
                    // 0x80 of byte 0.
                    bool stored = (bitmapCache![bit >> 3] & (0x80 >> (bit & 7))) != 0;
                    // The first run ends at a sector boundary, then grows a whole sector at a time
                    // while the bits match. With inside = 256 and want = 1024 on equal bits, the
                    // run goes 256, 768, then 1024.
                    int run = Math.Min(want - sub, 512 - (inside + sub) % 512);
                    while (sub + run < want)                // Lauf gleichartiger Sektoren verlängern
                    {
                        int nextBit = (inside + sub + run) / 512;
                        if (((bitmapCache[nextBit >> 3] & (0x80 >> (nextBit & 7))) != 0) != stored) break;
                        run = Math.Min(want - sub, run + 512);
                    }
                    var runSpan = slice.Slice(sub, run);
                    if (stored) { fs.Position = (long)sector * 512 + bitmap + inside + sub; fs.ReadExactly(runSpan); }
                    else parent.ReadExactly(at + sub, runSpan);
                    sub += run;
                }
                done += want;
            }
            return total;
        }
    }

    /// <summary>
    /// The child owns its parent, so disposing the top image closes the whole chain.
    /// </summary>
    public void Dispose() { fs.Dispose(); parent?.Dispose(); }
}
