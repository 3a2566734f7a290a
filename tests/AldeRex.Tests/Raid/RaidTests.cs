using System.Buffers.Binary;
using AldeRex.Disk;
using AldeRex.Raid;
using AldeRex.Tests.FileSystems;

namespace AldeRex.Tests.Raid;

internal sealed class MemorySource(byte[] data, string name = "member") : IBlockSource
{
    public string Name => name;
    public long Length => data.Length;
    public int SectorSize => 512;
    public int ReadAt(long offset, Span<byte> into)
    {
        var n = (int)Math.Max(0, Math.Min(into.Length, Length - offset));
        data.AsSpan((int)offset, n).CopyTo(into);
        return n;
    }
    public void Dispose() { }
}

/// <summary>An NTFS volume from mkntfs with enough files that its $MFT runs over several stripes.</summary>
public sealed class NtfsVolume : IDisposable
{
    public byte[] Bytes { get; }

    public NtfsVolume()
    {
        using var dir = new TempDir();
        var img = dir["v.img"];
        Tool.Run("truncate", "-s", "24M", img);
        Tool.Run("mkntfs", "-F", "-q", "-Q", "-c", "4096", img);
        File.WriteAllBytes(dir["f"], Fs.Bytes(5000, 40));
        // ntfscp takes one file a run; a shell loop keeps the process count down.
        Tool.Sh($"for i in $(seq 1 260); do ntfscp -q {img} {dir["f"]} /f$i.bin || exit 1; done");
        Bytes = File.ReadAllBytes(img);
    }

    public void Dispose() { }
}

public class RaidTests(NtfsVolume volume) : IClassFixture<NtfsVolume>
{
    private const int Stripe = 64 * 1024;

    /// <summary>RAID5 left-symmetric: in row r parity sits in slot n-1-(r mod n) and the data
    /// follows it round the slots.</summary>
    internal static byte[][] Raid5(byte[] data, int n, long dataOffset = 0)
    {
        var rows = data.Length / (Stripe * (n - 1));
        var members = Enumerable.Range(0, n).Select(_ => new byte[dataOffset + (long)rows * Stripe]).ToArray();
        for (var r = 0; r < rows; r++)
        {
            var p = n - 1 - r % n;
            var at = dataOffset + (long)r * Stripe;
            for (var d = 0; d < n - 1; d++)
            {
                var strip = data.AsSpan((r * (n - 1) + d) * Stripe, Stripe);
                strip.CopyTo(members[(p + 1 + d) % n].AsSpan((int)at));
                for (var k = 0; k < Stripe; k++) members[p][at + k] ^= strip[k];
            }
        }
        return members;
    }

    private static IBlockSource[] Sources(byte[][] m) => m.Select(b => (IBlockSource)new MemorySource(b)).ToArray();

    private static void ReadsBack(byte[] expected, IReadOnlyList<IBlockSource> members, RaidLayout layout)
    {
        using var array = new RaidSource(members, layout);
        Assert.True(array.Length <= expected.Length && array.Length > expected.Length * 9 / 10);
        Assert.True(expected.AsSpan(0, (int)array.Length).SequenceEqual(array.Read(0, (int)array.Length)), layout.Describe());
    }

    [Fact]
    public void A_raid5_is_detected_and_reads_back_and_with_a_member_left_out_is_rebuilt_from_parity()
    {
        var members = Sources(Raid5(volume.Bytes, 3));
        var det = RaidDetector.Detect(members, 0, _ => { });
        var best = det.Best!;
        Assert.Equal((RaidLevel.Raid5, Stripe, ParityLayout.LeftSymmetric, "0,1,2"), (best.Level, best.StripeSize, best.Parity, string.Join(",", best.Order)));
        Assert.True(best.Verified);
        Assert.NotEmpty(det.Log);
        ReadsBack(volume.Bytes, members, best);

        var two = new[] { members[0], members[2] };
        var degraded = RaidDetector.Detect(two, 1, _ => { }).Best!;
        Assert.Equal((RaidLevel.Raid5, 1), (degraded.Level, degraded.Missing));
        ReadsBack(volume.Bytes, two, degraded);
    }

    [Fact]
    public void Layouts_that_tie_at_the_top_are_not_verified()
    {
        // A fresh volume's $MFT lies in the first stripe row, where several layouts agree.
        using var dir = new TempDir();
        Tool.Run("truncate", "-s", "24M", dir["v.img"]);
        Tool.Run("mkntfs", "-F", "-q", "-Q", "-c", "4096", dir["v.img"]);
        var det = RaidDetector.Detect(Sources(Raid5(File.ReadAllBytes(dir["v.img"]), 3)), 0, _ => { });
        var top = det.Candidates.Where(c => c.Score == det.Candidates[0].Score).ToList();
        Assert.True(top.Count > 1);
        Assert.DoesNotContain(det.Candidates, c => c.Layout.Verified);
        Assert.Equal((RaidLevel.Raid5, Stripe), (det.Best!.Level, det.Best.StripeSize));
    }

    [Fact]
    public void A_raid0_and_a_mirror_are_told_apart()
    {
        var data = volume.Bytes;
        var halves = new[] { new byte[data.Length / 2], new byte[data.Length / 2] };
        for (var k = 0; k < data.Length / Stripe; k++)
            data.AsSpan(k * Stripe, Stripe).CopyTo(halves[k % 2].AsSpan(k / 2 * Stripe));
        var raid0 = RaidDetector.Detect(Sources(halves), 0, _ => { }).Best!;
        Assert.Equal((RaidLevel.Raid0, Stripe, "0,1"), (raid0.Level, raid0.StripeSize, string.Join(",", raid0.Order)));
        ReadsBack(data, Sources(halves), raid0);

        var mirror = RaidDetector.Detect(Sources([data, data.ToArray()]), 0, _ => { }).Best!;
        Assert.Equal(RaidLevel.Raid1, mirror.Level);
        ReadsBack(data, Sources([data, data]), mirror);
    }

    [Fact]
    public void Members_with_md_superblocks_are_taken_from_them()
    {
        const long dataOffset = 1 << 20;
        var members = Raid5(volume.Bytes, 3, dataOffset);
        for (var role = 0; role < 3; role++)
        {
            var sb = members[role].AsSpan(4096);
            BinaryPrimitives.WriteUInt32LittleEndian(sb, 0xA92B4EFC);
            BinaryPrimitives.WriteUInt32LittleEndian(sb[4..], 1);
            BinaryPrimitives.WriteInt32LittleEndian(sb[72..], 5);
            BinaryPrimitives.WriteInt32LittleEndian(sb[76..], 2); // left-symmetric
            BinaryPrimitives.WriteUInt32LittleEndian(sb[88..], Stripe / 512);
            BinaryPrimitives.WriteUInt32LittleEndian(sb[92..], 3);
            BinaryPrimitives.WriteUInt64LittleEndian(sb[128..], dataOffset / 512);
            BinaryPrimitives.WriteUInt32LittleEndian(sb[160..], (uint)role);
            BinaryPrimitives.WriteUInt16LittleEndian(sb[(256 + 2 * role)..], (ushort)role);
        }
        // Handed in another order: the roles put them back in place.
        var given = Sources([members[2], members[0], members[1]]);
        var best = RaidDetector.Detect(given, 0, _ => { }).Best!;
        Assert.Equal((RaidLevel.Raid5, ParityLayout.LeftSymmetric, "1,2,0", dataOffset), (best.Level, best.Parity, string.Join(",", best.Order), best.DataOffset));
        ReadsBack(volume.Bytes, given, best);
    }

    [Fact]
    public void Raid6_rebuilds_two_missing_data_members_from_p_and_q()
    {
        // Four slots, left-symmetric: parity P in slot 3-(r mod 4), Q after it, data after Q.
        var layout = new RaidLayout { Level = RaidLevel.Raid6, StripeSize = 4096, Order = [0, 1, 2, 3] };
        var data = Fs.Bytes(4096 * 2 * 64, 41);
        var members = Enumerable.Range(0, 4).Select(_ => new byte[4096 * 64]).ToArray();
        for (var r = 0; r < 64; r++)
        {
            var p = layout.ParitySlot(r);
            for (var k = 0; k < 4096; k++)
            {
                byte d0 = data[(r * 2) * 4096 + k], d1 = data[(r * 2 + 1) * 4096 + k];
                members[layout.DataSlot(r, 0)][r * 4096 + k] = d0;
                members[layout.DataSlot(r, 1)][r * 4096 + k] = d1;
                members[p][r * 4096 + k] = (byte)(d0 ^ d1);
                members[(p + 1) % 4][r * 4096 + k] = (byte)(d0 ^ Mul2(d1)); // g^0*D0 + g^1*D1
            }
        }
        foreach (var gone in new[] { (0, 1), (0, 2), (1, 3) })
        {
            var order = new[] { 0, 1, 2, 3 };
            order[gone.Item1] = order[gone.Item2] = -1;
            using var array = new RaidSource(Sources(members), layout with { Order = order });
            Assert.True(data.AsSpan().SequenceEqual(array.Read(0, data.Length)), $"slots {gone} missing");
        }
        Assert.Throws<InvalidDataException>(() => new RaidSource(Sources(members), layout with { Order = [0, -1, -1, -1] }));
    }

    private static byte Mul2(byte b) => (byte)((b << 1) ^ ((b & 0x80) != 0 ? 0x1D : 0));
}
