using System.Collections;
using AldeRex.Disk;

namespace AldeRex.FileSystems;

/// <summary>A physical byte range. A sparse extent (<see cref="Sparse"/>) is a hole in the
/// file: it has length, but the bytes read as zeros.</summary>
public readonly record struct Extent(long Offset, long Length, bool Sparse = false);

/// <summary>Common view over a disk object.</summary>
public sealed class FsEntry
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public bool IsDirectory { get; init; }
    public bool Deleted { get; set; }
    public long Size { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
    public DateTime? Accessed { get; set; }
    public FsEntry? Parent { get; set; }
    public List<FsEntry> Children { get; } = [];
    public List<Extent> Extents { get; } = [];
    public byte[]? Resident { get; set; }
    public bool Compressed { get; init; }
    public int CompressionUnitBytes { get; init; }
    public bool Encrypted { get; init; }
    public bool System { get; init; }
    public RecoveryChance Chance { get; set; }
    public string? Note { get; set; }

    public string Path
    {
        get
        {
            var stack = new Stack<string>();
            // The root has no parent and no name, so it is left out and paths begin with "/". The
            // lost-files holder has no parent either, but its name leads the paths below it.
            for (var e = this; e is not null; e = e.Parent)
                if (e.Parent is not null || e.Name.Length > 0) stack.Push(e.Name);
            return "/" + string.Join("/", stack);
        }
    }

    public string Extension => IsDirectory ? "" : global::System.IO.Path.GetExtension(Name).ToLowerInvariant();

    /// <summary>
    /// Depth-first pre-order; each nesting level adds an iterator, so very deep trees cost more per
    /// item.
    /// </summary>
    public IEnumerable<FsEntry> Descendants()
    {
        foreach (var e in Children)
        {
            yield return e;
            foreach (var x in e.Descendants()) yield return x;
        }
    }
}
