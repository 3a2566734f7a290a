using System.Buffers.Binary;
using System.Globalization;
using AldeRex.Disk;

namespace AldeRex.Ransomware;

/// <summary>A byte range [Start, End).</summary>
public readonly record struct ByteRange(long Start, long Length)
{
    public long End => Start + Length;
}

/// <summary>Where a file is encrypted: the encrypted runs of its body, the measured blocks and
/// the trailer the ransomware appended after the body.</summary>
public sealed class EncryptionMap
{
    /// <summary>Bytes of the body the map covers (the trailer not included).</summary>
    public long Size { get; set; }
    public long? TrailerBytes { get; set; }
    public List<ByteRange> Encrypted { get; set; } = [];
    /// <summary>Share of the body that is encrypted, 0..1.</summary>
    public double EncryptedFraction { get; set; }
    public EncryptionScope Scope { get; set; }
    /// <summary>Length of the encrypted run at the very start, 0 when the start is plain.</summary>
    public long HeadBytes { get; set; }
    /// <summary>The format's signature is still in place.</summary>
    public bool MagicIntact { get; set; }
    public List<MapBlock> Blocks { get; set; } = [];
    public List<string> Evidence { get; set; } = [];

    /// <summary>The pattern in one line. Family profiles match it by substring, so its wording stays
    /// fixed and does not follow the interface language.</summary>
    public string Describe()
    {
        var c = CultureInfo.InvariantCulture;
        var what = Scope switch
        {
            EncryptionScope.NotEncrypted => "not encrypted",
            EncryptionScope.Full => "full",
            EncryptionScope.Head => string.Format(c, "head {0} B", HeadBytes),
            EncryptionScope.Tail => "tail",
            EncryptionScope.HeadAndTail => string.Format(c, "head {0} B and tail", HeadBytes),
            EncryptionScope.Periodic => string.Format(c, "periodic {0} B every {1} B", Encrypted[0].Length,
                Encrypted.Count > 1 ? Encrypted[1].Start - Encrypted[0].Start : 0),
            EncryptionScope.SizeDependent => "size-dependent",
            EncryptionScope.Sparse => "sparse",
            EncryptionScope.Irregular => "irregular",
            _ => "unknown",
        };
        return what + string.Format(c, ", {0:0.#}% encrypted", EncryptedFraction * 100)
               + (TrailerBytes > 0 ? string.Format(c, ", trailer {0} B", TrailerBytes) : "");
    }
}

/// <summary>Measures a file block by block and draws its encryption map.</summary>
public static class EncryptionMapper
{
    private const int Window = 4096;
    private const int MaxBlocks = 4096;

    /// <summary>
    /// Measures the source in blocks (4 KiB, larger for big files so that at most 4096 blocks are
    /// measured, each by its first 4 KiB), finds the trailer after the format's end marker or past
    /// its size unit, and infers the pattern. A random block counts as encrypted unless the format
    /// is compressed and its signature intact.
    /// </summary>
    public static EncryptionMap Build(IBlockSource src, FileFormat fmt, IProgress<double>? progress = null,
        int? blockSize = null, CancellationToken ct = default)
    {
        var size = src.Length;
        var head = new byte[(int)Math.Min(Window, size)];
        src.ReadTolerant(0, head);
        var map = new EncryptionMap { MagicIntact = fmt.HasMagic(head) };
        var body = size - Trailer(src, fmt, size);
        map.Size = body;
        if (body < size)
        {
            map.TrailerBytes = size - body;
            map.Evidence.Add($"{size - body} bytes follow the end of the {fmt.Name} data");
        }
        if (fmt.Magic.Length > 0) map.Evidence.Add(map.MagicIntact ? $"{fmt.Name} signature intact" : $"{fmt.Name} signature missing");

        long block = blockSize ?? Window;
        while (body / block > MaxBlocks) block *= 2;
        var buffer = new byte[Window];
        var encrypted = new List<ByteRange>();
        for (long at = 0; at < body; at += block)
        {
            ct.ThrowIfCancellationRequested();
            var length = (int)Math.Min(block, body - at);
            var sample = buffer.AsSpan(0, Math.Min(length, Window));
            src.ReadTolerant(at, sample);
            var stats = Randomness.Measure(sample, at);
            var markers = 0;
            foreach (var m in fmt.BodyMarkers) if (sample.IndexOf(m) >= 0) markers++;
            var verdict = stats.Kind switch
            {
                BlockKind.Random => fmt.CompressedBody && map.MagicIntact ? Verdict.Suspect : Verdict.Encrypted,
                BlockKind.Compressed => fmt.CompressedBody || markers > 0 ? Verdict.Plain : Verdict.Suspect,
                _ => Verdict.Plain,
            };
            map.Blocks.Add(new MapBlock(at, length, stats.Kind, verdict, markers, length > Window));
            progress?.Report((double)(at + length) / body);
            if (verdict != Verdict.Encrypted) continue;
            if (encrypted.Count > 0 && encrypted[^1].End == at) encrypted[^1] = encrypted[^1] with { Length = encrypted[^1].Length + length };
            else encrypted.Add(new ByteRange(at, length));
        }
        // A plain block after an encrypted start is refined to 4 KiB, so the head run is exact.
        if (block > Window && encrypted is [{ Start: 0 } first, ..] && first.End < body)
        {
            var end = first.End;
            for (var at = first.End; at < Math.Min(body, first.End + block); at += Window)
            {
                var sample = buffer.AsSpan(0, (int)Math.Min(Window, body - at));
                src.ReadTolerant(at, sample);
                if (Randomness.Measure(sample, at).Kind != BlockKind.Random) break;
                end = at + sample.Length;
            }
            encrypted[0] = first with { Length = end };
        }
        map.Encrypted = encrypted;
        map.EncryptedFraction = body == 0 ? 0 : encrypted.Sum(r => r.Length) / (double)body;
        InferPattern(map, 1);
        return map;
    }

    /// <summary>Bytes after the format's last end marker (PDF %%EOF, JPEG EOI, PNG IEND…), or past
    /// whole size units (database pages); 0 when the format knows neither or the end is not found.</summary>
    private static long Trailer(IBlockSource src, FileFormat fmt, long size)
    {
        if (fmt.EndMarker is { } marker)
        {
            var tail = new byte[(int)Math.Min(size, 1 << 20)];
            src.ReadTolerant(size - tail.Length, tail);
            var i = tail.AsSpan().LastIndexOf(marker);
            if (i < 0) return 0;
            var end = i + marker.Length;
            // Line ends after a text marker belong to the file.
            while (end < tail.Length && tail[end] is (byte)'\r' or (byte)'\n') end++;
            return tail.Length - end;
        }
        return fmt.SizeUnit > 1 ? size % fmt.SizeUnit : 0;
    }

    /// <summary>
    /// Sets Scope (and HeadBytes) from the encrypted runs. Runs closer than mergeGap bytes count as
    /// one. Whole file from 95%; one run at the start is Head, at the end Tail; a run at each end is
    /// HeadAndTail; three or more runs of one length at one stride are Periodic; else Sparse under
    /// half the file, Irregular above.
    /// </summary>
    public static void InferPattern(EncryptionMap map, long mergeGap)
    {
        var runs = new List<ByteRange>();
        foreach (var r in map.Encrypted.OrderBy(r => r.Start))
        {
            if (runs.Count > 0 && r.Start - runs[^1].End < mergeGap)
                runs[^1] = runs[^1] with { Length = Math.Max(runs[^1].End, r.End) - runs[^1].Start };
            else runs.Add(r);
        }
        map.HeadBytes = runs is [{ Start: 0 } first, ..] ? first.Length : 0;
        var tail = runs.Count > 0 && runs[^1].End >= map.Size;
        map.Scope = map.Size == 0 ? EncryptionScope.Unknown
            : runs.Count == 0 ? EncryptionScope.NotEncrypted
            : map.EncryptedFraction >= 0.95 ? EncryptionScope.Full
            : runs.Count == 1 && map.HeadBytes > 0 ? EncryptionScope.Head
            : runs.Count == 1 && tail ? EncryptionScope.Tail
            : runs.Count == 2 && map.HeadBytes > 0 && tail ? EncryptionScope.HeadAndTail
            : runs.Count >= 3 && Periodic(runs) ? EncryptionScope.Periodic
            : map.EncryptedFraction < 0.5 ? EncryptionScope.Sparse
            : EncryptionScope.Irregular;
    }

    /// <summary>All runs but the last share one length and one stride.</summary>
    private static bool Periodic(List<ByteRange> runs)
    {
        var stride = runs[1].Start - runs[0].Start;
        for (var i = 1; i < runs.Count; i++)
        {
            if (runs[i].Start - runs[i - 1].Start != stride) return false;
            if (i < runs.Count - 1 && runs[i].Length != runs[0].Length) return false;
        }
        return true;
    }

    /// <summary>An MS-SQL page with a sane header for its place: header version 1, a known page
    /// type, and its own page id.</summary>
    public static bool ValidSqlPage(ReadOnlySpan<byte> page, long pageNo)
        => page.Length >= 96 && page[0] == 1
           && page[1] is 1 or 2 or 3 or 4 or 6 or 7 or 8 or 9 or 10 or 11 or 13 or 15 or 16 or 17 or 18 or 19 or 20
           && BinaryPrimitives.ReadUInt32LittleEndian(page[32..]) == (uint)pageNo;
}
