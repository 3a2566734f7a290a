using System.Buffers.Binary;

namespace AldeRex.FileSystems;

/// <summary>
/// LZNT1 decoder for NTFS-compressed data: a sequence of chunks, each
/// decoding to at most 4096 bytes. Decoder only.
/// </summary>
public static class Lznt1
{
    /// Returns false on malformed input; whatever has been decoded so far
    /// stays in dst (the caller decides whether to keep it).
    public static bool Decompress(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        // s indexes src and d indexes dst. The loop stops at a zero header, when fewer than two
        // header bytes remain, or when dst is full. Reaching either end of the input counts as
        // success.
        int s = 0, d = 0;
        while (s + 2 <= src.Length && d < dst.Length)
        {
            ushort header = BinaryPrimitives.ReadUInt16LittleEndian(src[s..]);
            if (header == 0) break; // terminator
            // The low 12 bits hold the payload size minus one. For example, header 0xB03F gives
            // 0x03F + 1 = 64 payload bytes, and bit 15 marks that payload as compressed.
            int payload = (header & 0x0FFF) + 1;
            s += 2;
            // A chunk whose declared size runs past the input is malformed. The check runs before
            // any of that chunk is decoded.
            if (s + payload > src.Length) return false;
            var chunk = src.Slice(s, payload);
            // Back-references may only reach back to this start, so each chunk is decoded on its
            // own.
            int chunkStart = d;

            // When bit 15 is clear, the payload is copied as it is and cut to the room left in
            // dst.
            if ((header & 0x8000) == 0)
            {   
                // uncompressed
                int n = Math.Min(payload, dst.Length - d);
                chunk[..n].CopyTo(dst.Slice(d));
                d += n;
            }
            else
            {
                int ci = 0;
                while (ci < chunk.Length && d < dst.Length)
                {
                    // Each flag byte covers up to eight items, starting with the low bit. A clear
                    // bit is one literal byte, and a set bit is a two-byte back-reference.
                    byte flags = chunk[ci++];
                    for (int bit = 0; bit < 8 && ci < chunk.Length && d < dst.Length; bit++)
                    {
                        if ((flags & (1 << bit)) == 0) { dst[d++] = chunk[ci++]; continue; }
                        // A back-reference cut short by the end of the chunk is malformed.
                        if (ci + 2 > chunk.Length) return false;
                        ushort tok = BinaryPrimitives.ReadUInt16LittleEndian(chunk[ci..]);
                        ci += 2;
                        int produced = d - chunkStart;
                        int shift = 0;
                        // The split between offset bits and length bits widens as the chunk's
                        // output grows. Up to 16 bytes produced gives shift 0, so the offset uses
                        // 4 bits and the length uses 12. With 100 bytes produced, p goes 99, 49,
                        // 24, so shift is 3 and the split is 7 offset bits and 9 length bits.
                        for (int p = produced - 1; p >= 16; p >>= 1) shift++;
                        int disp = (tok >> (12 - shift)) + 1;
                        int len = (tok & (0x0FFF >> shift)) + 3;
                        // An offset reaching before the chunk start would read output from another
                        // chunk or from before dst.
                        if (disp > produced) return false;
                        // Bytes are copied one at a time so that a displacement shorter than the
                        // length repeats bytes just written, which is how runs are encoded.
                        for (int i = 0; i < len && d < dst.Length; i++, d++)
                            dst[d] = dst[d - disp];
                    }
                }
            }

            // Skipping by the declared payload keeps chunk boundaries right even when decoding
            // ended early because dst was full.
            s += payload;
            // A compressed chunk that decoded to less than 4096 bytes and is
            // followed by another chunk occupies a full 4096 bytes of output.
            if ((header & 0x8000) != 0 && d - chunkStart < 4096
                && d < dst.Length && s + 2 <= src.Length
                && BinaryPrimitives.ReadUInt16LittleEndian(src[s..]) != 0)
                d = Math.Min(dst.Length, chunkStart + 4096);
        }
        // True means no malformed structure was found. It does not mean dst was filled.
        return true;
    }
}
