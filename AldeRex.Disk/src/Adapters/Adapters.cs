using AldeRex.Disk;

namespace Adapters;

/// <summary>Passes reads through; disposing it disposes the wrapped source and a second source it owns.</summary>
internal sealed class OwnedSource(IBlockSource inner, IBlockSource also) : IBlockSource
{
    public string Name => inner.Name;
    public long Length => inner.Length;
    public int SectorSize => inner.SectorSize;
    public int ReadAt(long offset, Span<byte> into) => inner.ReadAt(offset, into);
    public void Dispose()
    {
        inner.Dispose();
        // The second source may be null, as for the parent of an unparented disk.
        also?.Dispose();
    }
}

/// <summary>Passes reads through; disposing it leaves the wrapped source open.</summary>
internal sealed class BorrowedSource(IBlockSource inner) : IBlockSource
{
    public string Name => inner.Name;
    public long Length => inner.Length;
    public int SectorSize => inner.SectorSize;
    public int ReadAt(long offset, Span<byte> into) => inner.ReadAt(offset, into);
    /// <summary>
    /// Nothing is disposed, so the wrapped source stays usable by its owner.
    /// </summary>
    public void Dispose() { }
}
