namespace AldeRex.Raid;

/// <summary>RAID level the recovery engine understands.</summary>
public enum RaidLevel { Raid0, Raid1, Raid5, Raid6, Raid10, Jbod }

/// <summary>RAID5/6 parity rotation flavour.</summary>
public enum ParityLayout
{
    /// <summary>Parity walks downward from the last slot; data starts right after parity.</summary>
    LeftSymmetric,
    /// <summary>Parity walks downward from the last slot; data packed in slot order around it.</summary>
    LeftAsymmetric,
    /// <summary>Parity walks upward from slot 0; data starts right after parity.</summary>
    RightSymmetric,
    /// <summary>Parity walks upward from slot 0; data packed in slot order around it.</summary>
    RightAsymmetric,
}

/// <summary>
/// The geometry needed to map logical data blocks to (member, offset): stripe size, parity rotation, disk order and
/// data offset must all be right, or the reconstruction looks plausible yet is garbled.
/// </summary>
public sealed record RaidLayout
{
    public required RaidLevel Level { get; init; }
    /// <summary>Bytes of one strip; a "row" is <c>DataDisks</c> consecutive strips at the same in-member offset.</summary>
    public int StripeSize { get; init; } = 64 * 1024;
    public ParityLayout Parity { get; init; }
    /// <summary>Member file index per slot; <c>-1</c> for a missing slot.</summary>
    public int[] Order { get; init; } = [];
    /// <summary>Byte offset of the data region within every member file.</summary>
    public long DataOffset { get; init; }

    /// <summary>Free-form note describing why this geometry was chosen.</summary>
    public string Evidence { get; init; } = "";

    /// <summary>True when the geometry has been confirmed.</summary>
    public bool Verified { get; init; }

    /// <summary>Total slot count, including missing placeholders.</summary>
    public int Slots => Order.Length;

    /// <summary>How many of these slots are missing.</summary>
    public int Missing => Order.Count(i => i < 0);

    /// <summary>One-line human description.</summary>
    public string Describe()
    {
        string level = Level switch
        {
            RaidLevel.Raid0 => $"RAID0 of {Slots} × {StripeSize / 1024} KiB",
            RaidLevel.Raid1 => $"RAID1 of {Slots} slots",
            RaidLevel.Raid5 => $"RAID5 {Slots} slots{(Missing > 0 ? $" ({Missing} missing)" : "")} × {StripeSize / 1024} KiB · {Name(Parity)}",
            RaidLevel.Raid6 => $"RAID6 {Slots} slots{(Missing > 0 ? $" ({Missing} missing)" : "")} × {StripeSize / 1024} KiB · {Name(Parity)}",
            RaidLevel.Raid10 => $"RAID10 of {Slots} × {StripeSize / 1024} KiB",
            _ => $"JBOD of {Slots} slots",
        };
        string offsetSummary = DataOffset > 0 ? $" · data-offset {DataOffset / 1024} KiB" : "";
        return level + offsetSummary;
    }

    /// <summary>Short label for a parity rotation.</summary>
    public static string Name(ParityLayout p) => p switch
    {
        ParityLayout.LeftSymmetric => "left-symmetric",
        ParityLayout.LeftAsymmetric => "left-asymmetric",
        ParityLayout.RightSymmetric => "right-symmetric",
        _ => "right-asymmetric",
    };

    /// <summary>Data strips per row (excludes parity).</summary>
    public int DataDisks => Level switch { RaidLevel.Raid0 => Slots, RaidLevel.Raid5 => Slots - 1,
        RaidLevel.Raid6 => Slots - 2, RaidLevel.Raid10 => Slots / 2, _ => 1 };

    /// <summary>Slot holding parity in this row (for RAID6 this is P; Q follows it).</summary>
    public int ParitySlot(long row)
    {
        int n = Slots;
        return Parity is ParityLayout.LeftSymmetric or ParityLayout.LeftAsymmetric
            ? (int)(n - 1 - row % n) : (int)(row % n);
    }

    /// <summary>
    /// Member slot holding logical data unit <paramref name="d"/> of a row (0..DataDisks-1) - for RAID6 data skips
    /// both P and Q. <b>Off by one here and every stripe is read at the wrong disk.</b>
    /// </summary>
    public int DataSlot(long row, int d)
    {
        int n = Slots;
        int p = ParitySlot(row);
        if (Level == RaidLevel.Raid6)
        {
            int q = (p + 1) % n;
            if (Parity is ParityLayout.LeftSymmetric or ParityLayout.RightSymmetric)
                return (p + 2 + d) % n;
            // asymmetric: skip P and Q and take the d-th remaining slot
            int picked = -1, seen = 0;
            for (int s = 0; s < n; s++)
            {
                if (s == p || s == q) continue;
                if (seen++ == d) { picked = s; break; }
            }
            return picked;
        }
        if (Parity is ParityLayout.LeftSymmetric or ParityLayout.RightSymmetric)
            return (p + 1 + d) % n;                     // data starts right after parity, walking downward/upward
        return d >= p ? d + 1 : d;                      // asymmetric: data packed in slot order, hole at p
    }
}
