using Microsoft.Win32.SafeHandles;

namespace AldeRex.Disk;

/// <summary>The window [offset, offset+length) of another source. Disposing it disposes the inner source.</summary>
public sealed class SubSource(IBlockSource inner, long offset, long length, string? name = null) : IBlockSource
{
    public string Name => name ?? inner.Name;
    public long Length => length;
    public int SectorSize => inner.SectorSize;

    public int ReadAt(long at, Span<byte> into)
    {
        if (at < 0 || at >= length) return 0;
        return inner.ReadAt(offset + at, into[..(int)Math.Min(into.Length, length - at)]);
    }

    public void Dispose() => inner.Dispose();
}

/// <summary>Another source with the bytes [offset, offset+bytes.Length) replaced, e.g. a repaired
/// boot sector laid over a damaged one. Disposing it disposes the inner source.</summary>
public sealed class OverlaySource(IBlockSource inner, long offset, byte[] bytes) : IBlockSource
{
    public string Name => inner.Name;
    public long Length => inner.Length;
    public int SectorSize => inner.SectorSize;

    public int ReadAt(long at, Span<byte> into)
    {
        var got = inner.ReadAt(at, into);
        // The overlay is copied over what was read; where inner read less than the overlay
        // reaches, the overlay still extends the result up to its end.
        var from = Math.Max(at, offset);
        var to = Math.Min(at + into.Length, offset + bytes.Length);
        if (from >= to) return got;
        bytes.AsSpan((int)(from - offset), (int)(to - from)).CopyTo(into[(int)(from - at)..]);
        return Math.Max(got, (int)(to - at));
    }

    public void Dispose() => inner.Dispose();
}

/// <summary>A plain image file, opened read-only and shared.</summary>
public sealed class ImageFileSource : IBlockSource
{
    private readonly SafeFileHandle handle;

    public ImageFileSource(string path)
    {
        handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.RandomAccess);
        Name = Path.GetFileName(path);
        Length = RandomAccess.GetLength(handle);
    }

    public string Name { get; }
    public long Length { get; }
    public int SectorSize => 512;

    public int ReadAt(long offset, Span<byte> into)
        => offset >= Length ? 0 : RandomAccess.Read(handle, into[..(int)Math.Min(into.Length, Length - offset)], offset);

    public void Dispose() => handle.Dispose();
}

/// <summary>
/// A raw device (<c>\\.\PhysicalDriveN</c>, <c>\\.\X:</c>; on Linux a block device or file), read
/// only. Raw device handles take only sector-aligned I/O, so every read goes through an aligned
/// bounce buffer; a bad sector surfaces as the IOException the OS gives.
/// </summary>
public sealed class DeviceSource : IBlockSource
{
    private readonly SafeFileHandle handle;

    public DeviceSource(string path, long size, int sectorSize, string name)
    {
        handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Length = size;
        SectorSize = sectorSize;
        Name = name;
    }

    public string Name { get; }
    public long Length { get; }
    public int SectorSize { get; }

    public int ReadAt(long offset, Span<byte> into)
    {
        if (offset >= Length) return 0;
        var want = (int)Math.Min(into.Length, Length - offset);
        var start = offset / SectorSize * SectorSize;
        var end = (offset + want + SectorSize - 1) / SectorSize * SectorSize;
        var bounce = new byte[end - start];
        var got = 0;
        while (got < bounce.Length)
        {
            var n = RandomAccess.Read(handle, bounce.AsSpan(got), start + got);
            if (n <= 0) break;
            got += n;
        }
        var usable = (int)Math.Clamp(got - (offset - start), 0, want);
        bounce.AsSpan((int)(offset - start), usable).CopyTo(into);
        return usable;
    }

    public void Dispose() => handle.Dispose();
}

/// <summary>One partition of a disk. Offset and Length are in bytes; Index counts from 1.</summary>
public sealed record PartitionInfo(int Index, long Offset, long Length, string Scheme, string Type, string Name)
{
    public string Display => $"#{Index}  {Scheme}  {Type}{(Name.Length > 0 ? "  " + Name : "")}  {PhysicalDiskInfo.SizeText(Length)}";
}
