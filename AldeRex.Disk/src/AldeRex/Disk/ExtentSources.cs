/*
 * Provides two block sources: one that reads as zeros up to a fixed length, and one that joins
 * parts into a single address space. For each read, the joined source finds the part covering the
 * current position, reads no further than that part's end, and then moves on to the next part.
 */
namespace AldeRex.Disk;

/// <summary>Reads as zeros - the ZERO extents of a descriptor.</summary>
public sealed class ZeroSource(long length) : IBlockSource
{
    public string Name => Messages.cR();
    public long Length => length;
    public int SectorSize => 512;
    public int ReadAt(long offset, Span<byte> into)
    {
        // Offsets at or past Length yield 0; e.g. Length 1000, offset 900 and a 512-byte buffer
        // clear and return 100 bytes.
        var count = (int)Math.Max(0, Math.Min(into.Length, Length - offset));
        into.Slice(0, count).Clear();
        return count;
    }
    public void Dispose() { }
}

/// <summary>Parts laid end to end as one disk - the VMDK extents, in descriptor order.</summary>
public sealed class ConcatSource(string name, List<(IBlockSource src, long start, long length)> parts) : IBlockSource
{
    readonly long length = parts.Sum(p => p.length);
    public string Name => name;
    public long Length => length;
    public int SectorSize => 512;
    public int ReadAt(long offset, Span<byte> into)
    {
        var done = 0;
        while (done < into.Length && offset + done < Length)
        {
            var part = parts.First(x => offset + done >= x.start && offset + done < x.start + x.length);
            var count = (int)Math.Min(into.Length - done, part.start + part.length - (offset + done));
            var read = part.src.ReadAt(offset + done - part.start, into.Slice(done, count));
            // A non-positive read ends the loop early, so the caller gets a short count.
            if (read <= 0) break;
            done += read;
        }
        return done;
    }
    public void Dispose() { foreach (var p in parts) p.src.Dispose(); }
}
