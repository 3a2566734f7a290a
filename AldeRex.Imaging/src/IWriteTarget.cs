namespace AldeRex.Imaging;

using AldeRex.Disk;

/// <summary>
/// A resumable write destination for imaging, such as a raw image file or a VHD.
/// </summary>
public interface IWriteTarget : IDisposable
{
    /// <summary>Short human-readable name (the destination path), for log and report lines.</summary>
    string Name { get; }

    /// <summary>The writable capacity in bytes.</summary>
    long Capacity { get; }

    /// <summary>
    /// The sector size in bytes. The target must accept writes at sector-aligned offsets.
    /// </summary>
    int SectorSize { get; }

    /// <summary>
    /// Writes <paramref name="data"/> at absolute byte <paramref name="offset"/>.
    /// </summary>
    void Write(long offset, ReadOnlySpan<byte> data);

    /// <summary>
    /// Ends a completed imaging session of <paramref name="size"/> bytes.
    /// <see cref="IDisposable.Dispose"/> may be called afterwards.
    /// </summary>
    void Finish(long size);

    /// <summary>Opens a read stream over the written target, for hashing.</summary>
    IBlockSource OpenForReading();
}
