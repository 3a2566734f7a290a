using System.Buffers.Binary;

namespace AldeRex.Disk;

/// <summary>One file of a virtual-disk chain, with what ties it to its parent.</summary>
public sealed class DiskLink
{
    internal enum Kind { Raw, Vhd, Vhdx, VmdkSparse, VmdkText }

    internal Kind Type { get; init; }
    public required string Path { get; init; }
    public string FileName => System.IO.Path.GetFileName(Path);
    /// <summary>RAW, VHD, VHDX or VMDK.</summary>
    public required string Format { get; init; }
    public bool Differencing { get; init; }
    public VmdkDescriptor? Descriptor { get; init; }
    public string? OwnId { get; init; }
    public string? ParentId { get; init; }
    public IReadOnlyList<string> ParentHints { get; init; } = [];
}

/// <summary>A disk and its ancestors, outermost first: Links[i+1] is the parent of Links[i].</summary>
public sealed class DiskChain(IReadOnlyList<DiskLink> links, IReadOnlyList<string> notes, string? missingParent)
{
    public IReadOnlyList<DiskLink> Links => links;
    public DiskLink Top => links[0];
    public IReadOnlyList<string> Notes => notes;
    /// <summary>Why the chain stops short of its base, or null when it is complete.</summary>
    public string? MissingParent => missingParent;
}

/// <summary>Finds what an image file is (by its content, not its name) and the parents it needs.</summary>
public static class VirtualDiskChain
{
    public static IBlockSource Open(string path) => Open(Resolve(path), 0);

    public static DiskChain Resolve(string path)
    {
        var notes = new List<string>();
        var links = new List<DiskLink> { Probe(System.IO.Path.GetFullPath(path), notes) };
        string? missing = null;
        while (links[^1].Differencing)
        {
            var child = links[^1];
            var parent = FindParent(child, notes);
            if (parent is null)
            {
                missing = $"{child.FileName}: parent disk not found (looked for {string.Join(", ", child.ParentHints.DefaultIfEmpty("no name given"))}).";
                break;
            }
            if (links.Any(l => string.Equals(l.Path, parent.Path, StringComparison.OrdinalIgnoreCase)))
            {
                missing = $"{child.FileName}: the chain loops back to {parent.FileName}.";
                break;
            }
            links.Add(parent);
        }
        return new DiskChain(links, notes, missing);
    }

    /// <summary>The disk as seen at this level: Links[level] stacked on all its ancestors. The source
    /// owns the whole stack. A level whose chain misses a parent throws NotSupportedException.</summary>
    public static IBlockSource Open(DiskChain chain, int level)
    {
        IBlockSource? below = null;
        try
        {
            for (var i = chain.Links.Count - 1; i >= level; i--)
            {
                var l = chain.Links[i];
                // Only a differencing link reads through the one below; the base is opened alone.
                below = l.Type switch
                {
                    DiskLink.Kind.Vhd => new VhdSource(l.Path, below),
                    DiskLink.Kind.Vhdx => new VhdxSource(l.Path, below),
                    DiskLink.Kind.VmdkSparse => new VmdkSparseSource(l.Path, below),
                    DiskLink.Kind.VmdkText => l.Descriptor!.Open(l.Path, below),
                    _ => new ImageFileSource(l.Path),
                };
            }
            return below!;
        }
        catch
        {
            below?.Dispose();
            throw;
        }
    }

    private static DiskLink Probe(string path, List<string> notes)
    {
        var head = new byte[8];
        var foot = new byte[8];
        long length;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            length = fs.Length;
            _ = fs.ReadAtLeast(head, head.Length, false);
            if (length >= 512) { fs.Position = length - 512; _ = fs.ReadAtLeast(foot, foot.Length, false); }
        }
        if (head.AsSpan().SequenceEqual("conectix"u8) || foot.AsSpan().SequenceEqual("conectix"u8))
        {
            var v = VhdSource.Probe(path);
            return new DiskLink { Type = DiskLink.Kind.Vhd, Path = path, Format = "VHD", Differencing = v.Differencing, OwnId = v.OwnId, ParentId = v.ParentId, ParentHints = v.ParentHints };
        }
        if (head.AsSpan().SequenceEqual("vhdxfile"u8))
        {
            var v = VhdxSource.Probe(path);
            if (v.LogPending) notes.Add($"{System.IO.Path.GetFileName(path)}: the VHDX log holds changes that were never applied; the disk reads as it was before them.");
            return new DiskLink { Type = DiskLink.Kind.Vhdx, Path = path, Format = "VHDX", Differencing = v.Differencing, OwnId = v.OwnId, ParentId = v.ParentId, ParentHints = v.ParentHints };
        }
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(head);
        var sparse = magic is VmdkSparseSource.SparseMagic or VmdkSparseSource.CowdMagic;
        var descriptor = sparse || length <= 65536 ? VmdkDescriptor.Read(path) : null;
        if (sparse || descriptor is { Extents.Count: > 0 })
            return new DiskLink
            {
                Type = sparse ? DiskLink.Kind.VmdkSparse : DiskLink.Kind.VmdkText, Path = path, Format = "VMDK",
                Differencing = descriptor?.HasParent == true, Descriptor = descriptor,
                OwnId = descriptor?.Cid, ParentId = descriptor?.ParentCid,
                ParentHints = string.IsNullOrEmpty(descriptor?.ParentHint) ? [] : [descriptor.ParentHint],
            };
        return new DiskLink { Type = DiskLink.Kind.Raw, Path = path, Format = "RAW" };
    }

    /// <summary>The first existing file a hint names (as given, beside the child, or by its bare
    /// name beside the child) whose id matches the child's parent id.</summary>
    private static DiskLink? FindParent(DiskLink child, List<string> notes)
    {
        var dir = System.IO.Path.GetDirectoryName(child.Path)!;
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hint in child.ParentHints)
        {
            var h = hint.Replace('\\', System.IO.Path.DirectorySeparatorChar).Replace('/', System.IO.Path.DirectorySeparatorChar);
            foreach (var candidate in new[] { h, System.IO.Path.Combine(dir, h), System.IO.Path.Combine(dir, System.IO.Path.GetFileName(h)) })
            {
                var full = System.IO.Path.GetFullPath(candidate, dir);
                if (!tried.Add(full) || !File.Exists(full) || full.Equals(child.Path, StringComparison.OrdinalIgnoreCase)) continue;
                DiskLink parent;
                try { parent = Probe(full, notes); }
                catch (Exception e) when (e is IOException or InvalidDataException) { notes.Add($"{System.IO.Path.GetFileName(full)}: {e.Message}"); continue; }
                if (child.ParentId is null || string.Equals(child.ParentId, parent.OwnId, StringComparison.OrdinalIgnoreCase))
                    return parent;
                notes.Add($"{child.FileName}: {parent.FileName} is not its parent (expected id {child.ParentId}, found {parent.OwnId}).");
            }
        }
        return null;
    }
}
