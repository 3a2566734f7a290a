using System.IO;
using System.Linq;
using System.Threading;
using System.Buffers.Binary;

using AldeRex.Disk;
using System.Collections.Generic;
using System;

namespace AldeRex.FileSystems;

/// <summary>Adapters to the storage layer.</summary>
public static class FileSystemExtensions
{
    public static IEnumerable<FsEntry> AllEntries(this IFileSystem fs) => fs.Root.Descendants().Concat(fs.LostFiles.Descendants());

    /// <summary>Reads the head of a (non-resident) file for type detection; stops as
    /// soon as <paramref name="max"/> bytes have been collected.</summary>
    public static byte[] ReadHead(this IFileSystem fs, FsEntry e, int max)
    {
        using var s = new CapStream(max);
        // CapStream throws Done once full, which is how the copy is stopped early; that exception
        // is the normal exit.
        try { fs.CopyContent(e, s); } catch (CapStream.Done) { }
        return s.ToArray();
    }

    sealed class CapStream : Stream
    {
        readonly byte[] _buffer;
        int _count;
        public CapStream(int max) => _buffer = new byte[max];
        public byte[] ToArray() => _buffer.AsSpan(0, _count).ToArray();
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            var c = Math.Min(_buffer.Length - _count, buffer.Length);
            buffer[..c].CopyTo(_buffer.AsSpan(_count));
            _count += c;
            // The throw ends the caller's copy as soon as max bytes are held, so no more is read
            // from disk.
            if (_count >= _buffer.Length) throw new Done();
        }
        public sealed class Done : Exception { }
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
        public override long Length => _count; public override long Position { get => _count; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>Writes the extents of a file (with optional truncation to <paramref name="size"/>).
    /// Fills missing/unreadable ranges with zeroes; returns the number of bytes that could not be
    /// read and were written as zeroes (sparse holes are not counted).</summary>
    public static long CopyExtents(this IBlockSource vol, IEnumerable<Extent> extents, long size, Stream dest, CancellationToken ct)
    {
        var buf = new byte[1 << 20];
        long left = size, unreadable = 0;
        foreach (var (off, len, sparse) in extents)
        {
            var n = Math.Min(len, left);
            for (long done = 0; done < n;)
            {
                ct.ThrowIfCancellationRequested();
                var c = (int)Math.Min(buf.Length, n - done);
                // Sparse holes and ranges past the end of the volume are written as zeroes; only
                // the latter count as unreadable. A chunk that crosses the end is read up to it,
                // and ReadTolerant zero-fills and counts the rest.
                if (sparse || off + done >= vol.Length)
                {
                    buf.AsSpan(0, c).Clear();
                    if (!sparse) unreadable += c;
                }
                else unreadable += vol.ReadTolerant(off + done, buf.AsSpan(0, c));
                dest.Write(buf, 0, c);
                done += c;
            }
            left -= n;
            // Extents beyond the file size are never written, so trailing slack in the last
            // cluster is dropped.
            if (left <= 0) break;
        }
        // If the extents cover less than size, the remainder is zero-filled and counted as
        // unreadable so the output always has the stated length.
        if (left > 0)
        {
            unreadable += left;
            var zeros = new byte[Math.Min(left, buf.Length)];
            for (; left > 0; left -= zeros.Length) dest.Write(zeros, 0, (int)Math.Min(zeros.Length, left));
        }
        return unreadable;
    }
}
