namespace AldeRex.Disk;

/// <summary>Read helpers every block source gets.</summary>
public static class BlockSourceExtensions
{
    /// <summary>Exactly count bytes from offset; a short read throws EndOfStreamException.</summary>
    public static byte[] Read(this IBlockSource src, long offset, int count)
    {
        var buffer = new byte[count];
        src.ReadExactly(offset, buffer);
        return buffer;
    }

    /// <summary>Fills the whole span, reading as often as the source needs; a read that returns
    /// nothing throws EndOfStreamException.</summary>
    public static void ReadExactly(this IBlockSource src, long offset, Span<byte> into)
    {
        var done = 0;
        while (done < into.Length)
        {
            var got = src.ReadAt(offset + done, into[done..]);
            if (got <= 0) throw new EndOfStreamException($"{src.Name}: cannot read {into.Length - done} bytes at {offset + done}.");
            done += got;
        }
    }

    /// <summary>
    /// Fills the whole span and never throws for bad media: after an IOException it reads sector by
    /// sector, and what still can't be read, or lies past the end, is zero-filled. Returns the
    /// number of bytes that could not be read.
    /// </summary>
    public static int ReadTolerant(this IBlockSource src, long offset, Span<byte> into)
    {
        try
        {
            return Fill(src, offset, into);
        }
        catch (IOException)
        {
            var unreadable = 0;
            var sector = Math.Max(1, src.SectorSize);
            for (var done = 0; done < into.Length;)
            {
                // The first piece ends at a sector boundary, so later reads stay aligned.
                var n = (int)Math.Min(into.Length - done, sector - (offset + done) % sector);
                var piece = into.Slice(done, n);
                try { unreadable += Fill(src, offset + done, piece); }
                catch (IOException) { piece.Clear(); unreadable += n; }
                done += n;
            }
            return unreadable;
        }
    }

    /// <summary>Reads what the source has, zero-fills the rest and returns how much that was.</summary>
    private static int Fill(IBlockSource src, long offset, Span<byte> into)
    {
        var done = 0;
        while (done < into.Length)
        {
            var got = src.ReadAt(offset + done, into[done..]);
            if (got <= 0) break;
            done += got;
        }
        into[done..].Clear();
        return into.Length - done;
    }

    /// <summary>A read-only, seekable stream over the source; disposing it leaves the source open.</summary>
    public static Stream AsStream(this IBlockSource src) => new BlockStream(src);

    private sealed class BlockStream(IBlockSource src) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => src.Length;
        public override long Position { get; set; }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            if (Position >= src.Length) return 0;
            var got = src.ReadAt(Position, buffer[..(int)Math.Min(buffer.Length, src.Length - Position)]);
            Position += Math.Max(got, 0);
            return Math.Max(got, 0);
        }

        public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => Position + offset,
            _ => src.Length + offset,
        };

        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
