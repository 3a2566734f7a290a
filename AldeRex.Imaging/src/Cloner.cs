using System.Diagnostics;
using System.Security.Cryptography;
using AldeRex.Disk;

namespace AldeRex.Imaging;

public sealed class CloneOptions
{
    /// <summary>How many cells the map summary in each progress report has.</summary>
    public int MapCells { get; init; } = 600;
    /// <summary>Copy at most this many bytes (the trial cap); null copies the whole source.</summary>
    public long? Limit { get; init; }
    public required string MapPath { get; init; }
    /// <summary>Continue from the map at MapPath when it fits this source and size.</summary>
    public bool Resume { get; init; }
    /// <summary>Extra reads of a failing sector in the scrape pass.</summary>
    public int Retries { get; init; }
    public required string SourceId { get; init; }
    public required string DestinationId { get; init; }
}

public sealed class CloneProgress
{
    public required string Pass { get; init; }
    public long Size { get; init; }
    public long Finished { get; init; }
    public double BytesPerSecond { get; init; }
    public TimeSpan? Remaining { get; init; }
    public long Bad { get; init; }
    public Area[]? Cells { get; init; }
}

public sealed class CloneResult
{
    public bool Completed { get; init; }
    public TimeSpan Elapsed { get; init; }
    public long BytesFinished { get; init; }
    public long BytesBad { get; init; }
    public long Size { get; init; }
    public bool Resumed { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
    public IReadOnlyList<(long At, long Len)> BadRegions { get; init; } = [];
}

public sealed class VerifyResult
{
    public bool Ok { get; init; }
    public bool Stopped { get; init; }
    /// <summary>SHA-256 of the whole source, when the whole of it was compared.</summary>
    public string? Sha256 { get; init; }
    public long Skipped { get; init; }
    public long Compared { get; init; }
    /// <summary>Offsets of the sectors that differ.</summary>
    public List<long> Mismatches { get; init; } = [];
}

public static class ImageMapStore
{
    /// <summary>The suffix of the rescue map saved beside an image (or for a disk).</summary>
    public const string Extension = ".rescuemap";
}

/// <summary>
/// Copies a source onto a target in two passes, recording in a rescue map how far it came: first
/// in large blocks, putting a block that fails aside for scraping; then sector by sector over what
/// was put aside, with retries. Sectors that still fail are Bad and written as zeros. The map is
/// saved as the run goes, so a stopped run resumes where it left off.
/// </summary>
public static class Cloner
{
    private const int Block = 1 << 20;
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(5);

    public static CloneResult Run(IBlockSource source, IWriteTarget target, CloneOptions options,
        IProgress<CloneProgress>? progress, Action<string> log, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        var size = options.Limit is { } limit ? Math.Min(source.Length, limit) : source.Length;
        var notes = new List<string>();
        var map = options.Resume ? RescueMap.Load(options.MapPath, options.SourceId, size) : null;
        var resumed = map is not null;
        if (options.Resume && !resumed) notes.Add("The rescue map did not fit this source; the copy started over.");
        map ??= new RescueMap(size);
        if (resumed) log($"Resuming: {map.Total(Area.Finished):N0} of {size:N0} bytes were copied before.");
        if (size < source.Length) notes.Add($"Copied the first {size:N0} of {source.Length:N0} bytes (trial).");

        var sector = Math.Max(512, Math.Max(source.SectorSize, target.SectorSize));
        var buffer = new byte[Block];
        var startFinished = map.Total(Area.Finished);
        var lastSave = clock.Elapsed;
        var lastReport = TimeSpan.FromSeconds(-1);

        void Report(string pass, bool force = false)
        {
            if (clock.Elapsed - lastSave >= SaveEvery || force)
            {
                map.Save(options.MapPath, options.SourceId, options.DestinationId);
                lastSave = clock.Elapsed;
            }
            if (progress is null || (!force && clock.Elapsed - lastReport < TimeSpan.FromMilliseconds(250))) return;
            lastReport = clock.Elapsed;
            var finished = map.Total(Area.Finished);
            var speed = (finished - startFinished) / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
            progress.Report(new CloneProgress
            {
                Pass = pass, Size = size, Finished = finished, BytesPerSecond = speed, Bad = map.Total(Area.Bad),
                Remaining = speed > 0 ? TimeSpan.FromSeconds((size - finished) / speed) : null, Cells = map.Summary(options.MapCells),
            });
        }

        CloneResult Result(bool completed) => new()
        {
            Completed = completed, Elapsed = clock.Elapsed, Size = size, Resumed = resumed, Notes = notes,
            BytesFinished = map.Total(Area.Finished), BytesBad = map.Total(Area.Bad),
            BadRegions = map.Ranges(Area.Bad).Select(r => (r.Start, r.End - r.Start)).ToList(),
        };

        // Pass 1: large blocks; a block that fails is left to the scrape pass.
        const string copying = "Copying";
        for (var next = map.Next(Area.Todo); next is { } range; next = map.Next(Area.Todo, range.End))
        {
            for (var at = range.Start; at < range.End;)
            {
                if (ct.IsCancellationRequested) { Report(copying, true); log("Stopped."); return Result(false); }
                var n = (int)Math.Min(Block - at % Block, range.End - at);
                var area = TryRead(source, at, buffer.AsSpan(0, n)) ? Area.Finished : Area.Scrape;
                if (area == Area.Finished) target.Write(at, buffer.AsSpan(0, n));
                else log($"Read error at {at:N0}; the block is left for scraping.");
                map.Set(at, at + n, area);
                at += n;
                Report(copying);
            }
        }

        // Pass 2: sector by sector over what failed, with retries; what still fails is Bad.
        const string scraping = "Scraping";
        for (var next = map.Next(Area.Scrape); next is { } range; next = map.Next(Area.Scrape, range.End))
        {
            for (var at = range.Start; at < range.End;)
            {
                if (ct.IsCancellationRequested) { Report(scraping, true); log("Stopped."); return Result(false); }
                var n = (int)Math.Min(sector - at % sector, range.End - at);
                var piece = buffer.AsSpan(0, n);
                var ok = false;
                for (var attempt = 0; attempt <= options.Retries && !ok; attempt++) ok = TryRead(source, at, piece);
                if (!ok) piece.Clear();
                target.Write(at, piece);
                map.Set(at, at + n, ok ? Area.Finished : Area.Bad);
                at += n;
                Report(scraping);
            }
        }

        target.Finish(size);
        Report("Done", true);
        var bad = map.Total(Area.Bad);
        log(bad > 0 ? $"Finished with {bad:N0} unreadable bytes written as zeros." : "Finished without read errors.");
        return Result(true);
    }

    private static bool TryRead(IBlockSource source, long at, Span<byte> into)
    {
        try
        {
            source.ReadExactly(at, into);
            return true;
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Reads both sides again and compares them sector by sector. Without a map the whole source is
    /// compared and hashed; with a map only its Finished ranges are compared and the rest counted as
    /// skipped. A cancelled check returns Stopped.
    /// </summary>
    public static VerifyResult Verify(IBlockSource source, IBlockSource copy, long size, RescueMap? map,
        IProgress<CloneProgress>? progress, CancellationToken ct)
    {
        var ranges = map?.Ranges(Area.Finished) ?? [(0, size)];
        using var sha = map is null ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        var sourceBuffer = new byte[Block];
        var copyBuffer = new byte[Block];
        var mismatches = new List<long>();
        long compared = 0;
        var clock = Stopwatch.StartNew();
        foreach (var (start, end) in ranges)
        {
            for (var at = start; at < end;)
            {
                if (ct.IsCancellationRequested) return new VerifyResult { Stopped = true, Compared = compared, Skipped = size - compared, Mismatches = mismatches };
                var n = (int)Math.Min(Block, end - at);
                var unreadable = source.ReadTolerant(at, sourceBuffer.AsSpan(0, n)) + copy.ReadTolerant(at, copyBuffer.AsSpan(0, n));
                sha?.AppendData(sourceBuffer, 0, n);
                if (unreadable > 0 || !sourceBuffer.AsSpan(0, n).SequenceEqual(copyBuffer.AsSpan(0, n)))
                    for (var s = 0; s < n; s += 512)
                        if (!sourceBuffer.AsSpan(s, Math.Min(512, n - s)).SequenceEqual(copyBuffer.AsSpan(s, Math.Min(512, n - s)))) mismatches.Add(at + s);
                at += n;
                compared += n;
                progress?.Report(new CloneProgress
                {
                    Pass = "Verifying", Size = size, Finished = compared,
                    BytesPerSecond = compared / Math.Max(clock.Elapsed.TotalSeconds, 0.001),
                });
            }
        }
        return new VerifyResult
        {
            Ok = mismatches.Count == 0, Compared = compared, Skipped = size - compared, Mismatches = mismatches,
            Sha256 = sha is null ? null : Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant(),
        };
    }
}

public static class ImageExport
{
    private const int Chunk = 1 << 20;

    /// <summary>Writes the whole source to a new raw file; returns the bytes written. Unreadable
    /// parts are written as zeros. Cancelling throws OperationCanceledException.</summary>
    public static async Task<long> WriteAsync(IBlockSource source, string path, IProgress<double>? progress, CancellationToken ct)
    {
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, Chunk, true);
        var buffer = new byte[Chunk];
        long done = 0;
        while (done < source.Length)
        {
            ct.ThrowIfCancellationRequested();
            var n = (int)Math.Min(Chunk, source.Length - done);
            await Task.Run(() => source.ReadTolerant(done, buffer.AsSpan(0, n)), ct);
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            done += n;
            progress?.Report((double)done / source.Length);
        }
        return done;
    }
}
