using AldeRex.Disk;

namespace AldeRex.Raid;

/// <summary>
/// The array that members put together in a layout shows. A missing member is rebuilt from parity
/// (RAID5 by XOR; RAID6 from P and Q over GF(2^8), as Linux md). The members stay open when this
/// is disposed: their owners close them.
/// </summary>
public sealed class RaidSource : IBlockSource
{
    private readonly IReadOnlyList<IBlockSource> members;
    private readonly RaidLayout layout;
    private readonly long per;

    public RaidSource(IReadOnlyList<IBlockSource> members, RaidLayout layout)
    {
        this.members = members;
        this.layout = layout;
        var present = layout.Order.Where(i => i >= 0).ToList();
        if (present.Count == 0 || present.Any(i => i >= members.Count) || layout.StripeSize <= 0 || !Servable(layout))
            throw new InvalidDataException($"{layout.Describe()}: these members can't make this array.");
        if (layout.Level == RaidLevel.Jbod)
        {
            Length = present.Sum(i => Math.Max(0, members[i].Length - layout.DataOffset));
            return;
        }
        per = (present.Min(i => members[i].Length) - layout.DataOffset) / layout.StripeSize * layout.StripeSize;
        if (per <= 0) throw new InvalidDataException($"{layout.Describe()}: the members are too small.");
        Length = layout.Level == RaidLevel.Raid1 ? per : per * layout.DataDisks;
    }

    private static bool Servable(RaidLayout l) => l.Level switch
    {
        RaidLevel.Raid0 or RaidLevel.Jbod => l.Missing == 0,
        RaidLevel.Raid1 => true,
        RaidLevel.Raid5 => l.Slots >= 3 && l.Missing <= 1,
        RaidLevel.Raid6 => l.Slots >= 4 && l.Missing <= 2,
        RaidLevel.Raid10 => l.Slots >= 4 && l.Slots % 2 == 0 && Enumerable.Range(0, l.Slots / 2).All(k => l.Order[2 * k] >= 0 || l.Order[2 * k + 1] >= 0),
        _ => false,
    };

    public string Name => layout.Describe();
    public long Length { get; }
    public int SectorSize => 512;

    public int ReadAt(long offset, Span<byte> into)
    {
        if (offset < 0 || offset >= Length) return 0;
        var want = (int)Math.Min(into.Length, Length - offset);
        for (var done = 0; done < want;)
        {
            var n = ReadPiece(offset + done, into[done..want]);
            if (n <= 0) break;
            done += n;
        }
        return want;
    }

    /// <summary>Reads from one strip (or one JBOD member) only; returns how much it filled.</summary>
    private int ReadPiece(long at, Span<byte> into)
    {
        var s = layout.StripeSize;
        switch (layout.Level)
        {
            case RaidLevel.Jbod:
                foreach (var i in layout.Order)
                {
                    var size = members[i].Length - layout.DataOffset;
                    if (at < size)
                    {
                        var n = (int)Math.Min(into.Length, size - at);
                        members[i].ReadTolerant(layout.DataOffset + at, into[..n]);
                        return n;
                    }
                    at -= size;
                }
                return 0;
            case RaidLevel.Raid1:
                members[layout.Order.First(i => i >= 0)].ReadTolerant(layout.DataOffset + at, into);
                return into.Length;
        }
        long strip = at / s, row = strip / layout.DataDisks;
        var d = (int)(strip % layout.DataDisks);
        var within = (int)(at % s);
        var count = Math.Min(into.Length, s - within);
        var piece = into[..count];
        var memberAt = layout.DataOffset + row * s + within;
        var slot = layout.Level switch
        {
            RaidLevel.Raid0 => d,
            RaidLevel.Raid10 => layout.Order[2 * d] >= 0 ? 2 * d : 2 * d + 1,
            _ => layout.DataSlot(row, d),
        };
        if (layout.Order[slot] >= 0) members[layout.Order[slot]].ReadTolerant(memberAt, piece);
        else Rebuild(row, d, memberAt, piece);
        return count;
    }

    /// <summary>Data unit d of a row whose member is missing, from the row's other members.</summary>
    private void Rebuild(long row, int d, long memberAt, Span<byte> into)
    {
        var n = layout.DataDisks;
        var pSlot = layout.ParitySlot(row);
        var qSlot = (pSlot + 1) % layout.Slots;
        var length = into.Length;
        byte[]? Slot(int slot)
        {
            if (layout.Order[slot] < 0) return null;
            var b = new byte[length];
            members[layout.Order[slot]].ReadTolerant(memberAt, b);
            return b;
        }
        var data = Enumerable.Range(0, n).Select(i => i == d ? null : Slot(layout.DataSlot(row, i))).ToArray();
        var p = Slot(pSlot);
        var others = Enumerable.Range(0, n).Where(i => i != d && data[i] is null).ToList();
        if (p is not null && others.Count == 0)
        {
            // P is the XOR of the row's data.
            into.Clear();
            Xor(into, p);
            foreach (var b in data) if (b is not null) Xor(into, b);
            return;
        }
        if (layout.Level != RaidLevel.Raid6 || Slot(qSlot) is not { } q) { into.Clear(); return; }
        // Q = sum of g^i * D_i over GF(2^8); take out what is known.
        var qx = (byte[])q.Clone();
        for (var i = 0; i < n; i++)
            if (data[i] is { } b) MulXor(qx, b, Gf.Pow(i));
        if (p is null)
        {
            // D_d = Qx * g^-d
            MulInto(into, qx, Gf.Inverse(Gf.Pow(d)));
            return;
        }
        // Two data units missing, x and y: D_x = A*Px + B*Qx, D_y = Px + D_x.
        var y = others[0];
        var (lo, hi) = d < y ? (d, y) : (y, d);
        var px = (byte[])p.Clone();
        foreach (var b in data) if (b is not null) Xor(px, b);
        var gyx = Gf.Pow(hi - lo);
        var denominator = Gf.Inverse((byte)(gyx ^ 1));
        var a = Gf.Mul(gyx, denominator);
        var bCoefficient = Gf.Mul(Gf.Inverse(Gf.Pow(lo)), denominator);
        var dLo = new byte[into.Length];
        for (var k = 0; k < dLo.Length; k++) dLo[k] = (byte)(Gf.Mul(a, px[k]) ^ Gf.Mul(bCoefficient, qx[k]));
        if (d == lo) dLo.CopyTo(into);
        else for (var k = 0; k < into.Length; k++) into[k] = (byte)(px[k] ^ dLo[k]);
    }

    private static void Xor(Span<byte> into, byte[] b)
    {
        for (var k = 0; k < into.Length; k++) into[k] ^= b[k];
    }

    private static void MulXor(byte[] into, byte[] b, byte g)
    {
        for (var k = 0; k < into.Length; k++) into[k] ^= Gf.Mul(g, b[k]);
    }

    private static void MulInto(Span<byte> into, byte[] b, byte g)
    {
        for (var k = 0; k < into.Length; k++) into[k] = Gf.Mul(g, b[k]);
    }

    public void Dispose() { }

    /// <summary>GF(2^8) with the polynomial 0x11D and generator 2, as RAID6 uses.</summary>
    private static class Gf
    {
        private static readonly byte[] Exp = new byte[512];
        private static readonly byte[] Log = new byte[256];

        static Gf()
        {
            var x = 1;
            for (var i = 0; i < 255; i++)
            {
                Exp[i] = Exp[i + 255] = (byte)x;
                Log[x] = (byte)i;
                x <<= 1;
                if (x >= 256) x ^= 0x11D;
            }
        }

        public static byte Pow(int i) => Exp[i % 255];
        public static byte Mul(byte a, byte b) => a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];
        public static byte Inverse(byte a) => Exp[255 - Log[a]];
    }
}
