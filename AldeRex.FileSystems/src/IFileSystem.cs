using AldeRex.Disk;

namespace AldeRex.FileSystems;

/// <summary>
/// A grading used when reporting how well an entry can be recovered.
/// </summary>
public enum RecoveryChance
{
    Excellent,
    Partial,
    Overwritten,
    Unsupported,
    Unknown,
    // The names the readers, the report and the file list use for the same gradings.
    Good = Excellent, Maybe = Partial, Poor = Partial, Gone = Overwritten, Fragmented = Unsupported,
}

/// <summary>
/// A file system read from a volume. Recovered entries are reachable from
/// Root and LostFiles.
/// </summary>
public interface IFileSystem
{
    /// <summary>
    /// A name for the kind of file system this reader handles.
    /// </summary>
    string Kind { get; }
    string Label { get; }
    IBlockSource Volume { get; }
    /// <summary>
    /// The allocation unit in bytes, which content offsets are measured in.
    /// </summary>
    long ClusterSize { get; }
    FsEntry Root { get; }
    /// <summary>
    /// A holder for recovered entries that cannot be placed under Root.
    /// </summary>
    FsEntry LostFiles { get; }
    /// <summary>
    /// Remarks gathered while the volume was read.
    /// </summary>
    IReadOnlyList<string> Notes { get; }
    /// <summary>Writes the content to dest; returns the number of bytes that could not be read and were written as zeros.</summary>
    long CopyContent(FsEntry e, Stream dest, CancellationToken ct = default);
}
