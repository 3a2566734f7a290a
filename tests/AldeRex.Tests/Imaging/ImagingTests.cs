using AldeRex.Disk;
using AldeRex.Imaging;
using AldeRex.Tests.FileSystems;

namespace AldeRex.Tests.Imaging;

/// <summary>A disk in memory whose chosen sectors can't be read; it can also stop the run once a
/// read reaches a given offset, as a person pressing Stop.</summary>
internal sealed class FaultySource(byte[] data, long[] badSectors, long stopAt = long.MaxValue, CancellationTokenSource? stop = null) : IBlockSource
{
    public string Name => "faulty";
    public long Length => data.Length;
    public int SectorSize => 512;
    public int ReadAt(long offset, Span<byte> into)
    {
        var n = (int)Math.Max(0, Math.Min(into.Length, Length - offset));
        if (badSectors.Any(s => s * 512 < offset + n && s * 512 + 512 > offset)) throw new IOException("bad sector");
        if (offset + n > stopAt) stop?.Cancel();
        data.AsSpan((int)offset, n).CopyTo(into);
        return n;
    }
    public void Dispose() { }
}

public class CloneTests
{
    private static CloneOptions Options(string image, bool resume = false, long? limit = null) => new()
    {
        MapPath = image + ImageMapStore.Extension, SourceId = "src", DestinationId = image, Resume = resume, Retries = 1, Limit = limit,
    };

    private static CloneResult Clone(IBlockSource src, string image, CloneOptions options, ImageFormat format = ImageFormat.Raw, CancellationToken ct = default)
    {
        var size = options.Limit is { } l ? Math.Min(l, src.Length) : src.Length;
        using var target = new ImageFileTarget(image, format, size, options.Resume);
        return Cloner.Run(src, target, options, null, _ => { }, ct);
    }

    [Fact]
    public void Unreadable_sectors_become_zeros_and_bad_ranges_in_the_map_and_result()
    {
        using var dir = new TempDir();
        var data = Fs.Bytes(3 << 20, 30);
        var image = dir["copy.dd"];
        var r = Clone(new FaultySource(data, [100, 101, 4000]), image, Options(image));

        var expected = data.ToArray();
        expected.AsSpan(100 * 512, 1024).Clear();
        expected.AsSpan(4000 * 512, 512).Clear();
        Assert.True(expected.AsSpan().SequenceEqual(File.ReadAllBytes(image)));
        Assert.True(r.Completed);
        Assert.Equal((3L * 512, data.Length - 3L * 512), (r.BytesBad, r.BytesFinished));
        Assert.Equal(new[] { (100L * 512, 1024L), (4000L * 512, 512L) }, r.BadRegions);
        var map = RescueMap.Load(image + ImageMapStore.Extension, "src", data.Length)!;
        Assert.Equal(new[] { (100L * 512, 102L * 512), (4000L * 512, 4001L * 512) }, map.Ranges(Area.Bad));
        Assert.Null(RescueMap.Load(image + ImageMapStore.Extension, "another disk", data.Length));

        // Verify compares only what was copied when there are holes, and all of it otherwise.
        using var copy = new ImageFileSource(image);
        var partial = Cloner.Verify(new FaultySource(data, []), copy, data.Length, map, null, default);
        Assert.Equal((true, (string?)null, 3L * 512), (partial.Ok, partial.Sha256, partial.Skipped));
    }

    [Fact]
    public void A_stopped_clone_resumes_from_its_map_and_finishes()
    {
        using var dir = new TempDir();
        var data = Fs.Bytes(4 << 20, 31);
        var image = dir["copy.dd"];
        using var stop = new CancellationTokenSource();
        var first = Clone(new FaultySource(data, [], 2 << 20, stop), image, Options(image), ct: stop.Token);
        Assert.False(first.Completed);
        Assert.InRange(first.BytesFinished, 1, data.Length - 1);

        var second = Clone(new FaultySource(data, []), image, Options(image, resume: true));
        Assert.True(second.Completed && second.Resumed);
        Assert.Equal(data, File.ReadAllBytes(image));
    }

    [Fact]
    public void The_trial_limit_stops_the_copy_at_the_cap()
    {
        using var dir = new TempDir();
        var data = Fs.Bytes(3 << 20, 32);
        var image = dir["copy.dd"];
        var r = Clone(new FaultySource(data, []), image, Options(image, limit: 1 << 20));
        Assert.Equal((true, 1L << 20, 1L << 20), (r.Completed, r.Size, r.BytesFinished));
        Assert.Equal(data[..(1 << 20)], File.ReadAllBytes(image));
        Assert.NotEmpty(r.Notes);
    }

    [Fact]
    public void Verify_hashes_a_good_copy_and_names_the_sector_that_differs()
    {
        using var dir = new TempDir();
        var data = Fs.Bytes(2 << 20, 33);
        var image = dir["copy.vhd"];
        var src = new FaultySource(data, []);
        Clone(src, image, Options(image), ImageFormat.Compressed);

        using (var vhd = DiskImage.Open(image))
        {
            Assert.Equal(data.Length, vhd.Length);
            var ok = Cloner.Verify(src, vhd, data.Length, null, null, default);
            Assert.Equal((true, Fs.Sha(data).ToLowerInvariant()), (ok.Ok, ok.Sha256));
        }
        using (var f = new FileStream(image, FileMode.Open)) { f.Position = 7 * 512 + 3; f.WriteByte((byte)(data[7 * 512 + 3] ^ 1)); }
        using var changed = DiskImage.Open(image);
        var bad = Cloner.Verify(src, changed, data.Length, null, null, default);
        Assert.Equal((false, 7L * 512), (bad.Ok, Assert.Single(bad.Mismatches)));
    }

    [Fact]
    public async Task Export_writes_the_bytes_of_the_level()
    {
        using var dir = new TempDir();
        var data = Fs.Bytes(3 << 20, 34);
        var fractions = new List<double>();
        var written = await ImageExport.WriteAsync(new FaultySource(data, []), dir["level.dd"], new SyncProgress(fractions), default);
        Assert.Equal(data.Length, written);
        Assert.Equal(data, File.ReadAllBytes(dir["level.dd"]));
        Assert.Equal(1.0, fractions[^1]);
        await Assert.ThrowsAsync<IOException>(() => ImageExport.WriteAsync(new FaultySource(data, []), dir["level.dd"], null, default));
    }

    private sealed class SyncProgress(List<double> values) : IProgress<double>
    {
        public void Report(double value) => values.Add(value);
    }
}
