using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Adapters;

namespace AldeRex.Disk;

/// <summary>The text descriptor of a VMware disk image. Points at one or more extent files.</summary>
/// <param name="CreateType">monolithicFlat, monolithicSparse, twoGbMaxExtentFlat, streamOptimized, etc.</param>
/// <param name="Cid">Content ID.</param>
/// <param name="ParentCid">The parent's content ID; a fixed marker when unparented.</param>
/// <param name="ParentHint">Filename of the parent descriptor (absent when standalone).</param>
/// <param name="Extents">One per extent file.</param>
public sealed record VmdkDescriptor(
    string CreateType,
    string Cid,
    string ParentCid,
    string ParentHint,
    IReadOnlyList<VmdkDescriptor.Extent> Extents)
{
    /// <param name="Access">Access mode - RW / RDONLY.</param>
    /// <param name="Sectors">Extent length in 512-byte sectors.</param>
    /// <param name="Kind">FLAT, VMFS, SPARSE, ZERO, etc.</param>
    /// <param name="File">Extent file relative to the descriptor's directory. May be absent for ZERO.</param>
    /// <param name="Offset">Start of the extent within its file, in 512-byte sectors.</param>
    public sealed record Extent(string Access, long Sectors, string Kind, string File, long Offset);

    /// <summary>The descriptor verbatim.</summary>
    public string Text { get; init; }

    /// <summary>True when a parent hint is given or the parent CID is not the unparented marker.</summary>
    public bool HasParent =>
        !string.IsNullOrEmpty(ParentHint) ||
        (ParentCid is not null && !ParentCid.Equals(Messages.bq(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Parse descriptor text. null when blank, or when neither extents nor a create type are found.</summary>
    public static VmdkDescriptor? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var extents = new List<Extent>();
        // Group 4 is skipped; groups 5 and 6 are optional, so a ZERO extent may have no file and a
        // missing offset becomes sector 0.
        foreach (Match m in Regex.Matches(text, Messages.bR(),
            RegexOptions.IgnoreCase | RegexOptions.Multiline))
            extents.Add(new Extent(
                m.Groups[1].Value.ToUpperInvariant(),
                long.Parse(m.Groups[2].Value),
                m.Groups[3].Value.ToUpperInvariant(),
                m.Groups[5].Success ? m.Groups[5].Value : null,
                m.Groups[6].Success ? long.Parse(m.Groups[6].Value) : 0));
        // A missing create type becomes an empty string, which together with no extents means the
        // text is not a descriptor.
        var createType = Field(Messages.br(), text) ?? Messages.i();
        if (extents.Count == 0 && createType.Length == 0) return null;
        return new VmdkDescriptor(createType, Field(Messages.bS(), text),
            Field(Messages.bs(), text), Field(Messages.bT(), text), extents) { Text = text };
    }

    /// <summary>Read a .vmdk - a text descriptor, or the descriptor embedded in a sparse extent. null when the file holds none.</summary>
    public static VmdkDescriptor? Read(string path)
    {
        var info = new FileInfo(path);
        if (info.Length == 0) return null;
        // Text descriptors are small, so anything past 64 KiB is treated as a sparse extent and
        // only its embedded descriptor is parsed.
        if (info.Length > 65536) // large file - a sparse extent with an embedded descriptor
            return Parse(VmdkSparseSource.EmbeddedDescriptor(path) ?? Messages.i());
        var text = File.ReadAllText(path, Encoding.ASCII);
        // Small files must mention an extent or create type keyword, so unrelated small files
        // yield null instead of an empty descriptor.
        if (!text.Contains(Messages.bt(), StringComparison.OrdinalIgnoreCase) &&
            !text.Contains(Messages.br(), StringComparison.OrdinalIgnoreCase)) return null;
        return Parse(text);
    }

    static string? Field(string key, string text)
    {
        var m = Regex.Match(text, Messages.CN() + key + Messages.Cn(),
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>Open the disk this descriptor describes, behind its parent if it chains incrementally.</summary>
    public IBlockSource Open(string descriptorPath, IBlockSource? parent)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(descriptorPath))!;
        // These extent kinds and this create type cannot be opened here, so they are rejected
        // before any extent file is touched.
        if (Extents.Any(e => e.Kind == Messages.cq()) || CreateType.Equals(Messages.bU(), StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(Path.GetFileName(descriptorPath) + Messages.bu());

        var parts = new List<(IBlockSource src, long start, long length)>();
        long pos = 0;
        try
        {
            foreach (var e in Extents)
            {
                // Sectors are 512 bytes, so an extent of 2048 sectors spans 1048576 bytes of the disk.
                var length = e.Sectors * 512;
                IBlockSource src;
                if (e.Kind == Messages.bV()) { src = new ZeroSource(length); }
                else
                {
                    if (e.File is null) throw new InvalidDataException(Path.GetFileName(descriptorPath) + Messages.bv());
                    var file = Path.GetFullPath(Path.Combine(dir, e.File));
                    var relative = Path.GetRelativePath(dir, file);
                    // GetRelativePath yields ".." or a "../" prefix when the extent escapes the
                    // directory, and a rooted path when it sits on another drive; any of these is
                    // refused.
                    if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
                        throw new InvalidDataException(Path.GetFileName(descriptorPath) + ": extent file is outside the descriptor's directory: " + e.File);
                    if (!File.Exists(file)) throw new FileNotFoundException(Messages.bW() + e.File, file);
                    // The parent is wrapped as borrowed so each sparse extent can read through its own
                    // window of it without disposing it; the window is clipped to what the parent has
                    // past pos, so 0 when pos is beyond its end.
                    var parentWindow = parent is null ? null : new SubSource(new BorrowedSource(parent),
                        pos, Math.Min(length, Math.Max(0, parent.Length - pos)));
                    // Sparse extents get the parent window so unallocated grains read from the parent;
                    // flat extents are a plain slice of their file.
                    src = e.Kind == Messages.bw() || e.Kind == Messages.bX()
                        ? new VmdkSparseSource(file, parentWindow)
                        : FlatExtent(file, e.Offset * 512, length);
                }
                parts.Add((src, pos, length));
                pos += length;
            }
        }
        // When a later extent is refused, the ones already opened are closed again.
        catch { foreach (var p in parts) p.src.Dispose(); throw; }
        // A descriptor with no extents would give an empty disk, so it is rejected.
        if (parts.Count == 0) throw new InvalidDataException(Messages.bx());
        // The returned source owns the parent as well, so disposing the disk disposes the whole
        // chain below it.
        return new OwnedSource(new ConcatSource(Path.GetFileName(descriptorPath), parts), parent);
    }

    static IBlockSource FlatExtent(string file, long offset, long length)
    {
        var image = new ImageFileSource(file);
        // The slice owns the image file, so disposing the extent closes the file.
        return new OwnedSource(new SubSource(image, offset, length, Path.GetFileName(file)), image);
    }

    /// <summary>Descriptor text for a disk made of the given extent files, in order; the create type follows from whether they are sparse.</summary>
    public static string Build(string diskName,
        IReadOnlyList<(string file, long length, bool sparse)> extents, string parentHint = null)
    {
        // Extent lengths are in bytes; the sum is divided by 512 once, so each length should be a
        // whole number of sectors.
        var sectors = extents.Sum(e => e.length) / 512;
        // 16065 sectors is one cylinder of 255 heads by 63 sectors; the count is capped at 65535,
        // e.g. 32130 sectors gives 2 cylinders.
        var cyl = Math.Min(65535, sectors / 16065);
        var text = new StringBuilder();
        text.Append(Messages.bY());
        text.Append(Messages.by()).Append(Random.Shared.Next().ToString(Messages.bZ())).Append(Messages.bz()).Append(parentHint is null ? Messages.bq() : Messages.CA()).Append(Messages.Ca());
        var create = extents.Count == 1 && !extents[0].sparse ? Messages.Cc()
            : extents.All(e => e.sparse) ? (parentHint is null ? Messages.CC() : Messages.Cb()) : Messages.CB();
        text.Append(Messages.CD()).Append(create).Append(Messages.Cd());
        if (parentHint is not null) text.Append(Messages.CE()).Append(parentHint).Append(Messages.Cd());
        text.Append(Messages.Ce());
        foreach (var e in extents)
            text.Append(Messages.CF()).Append(e.length / 512).Append(Messages.bi())
                .Append(e.sparse ? create == Messages.Cb() ? Messages.bX() : Messages.bw() : create == Messages.Cc() ? Messages.CG() : Messages.Cf())
                .Append(Messages.av()).Append(e.file).Append(Messages.aW()).Append(e.sparse || create == Messages.Cc() ? Messages.i() : Messages.Cg()).Append(Messages.Ca());
        text.Append(Messages.CH());
        text.Append(Messages.Ch()).Append(cyl).Append(Messages.CI());
        text.Append(Messages.Ci()).Append(diskName).Append(Messages.Ca());
        return text.ToString();
    }
}
