using System.Buffers.Binary;
using AldeRex.Disk;

namespace AldeRex.Raid;

/// <summary>One parsed Linux md v1.2 superblock.</summary>
/// <remarks>
/// The superblock is probed at three fixed candidates, in this order: byte <c>4096</c> (<c>LBA 8</c>), byte <c>0</c>,
/// and <c>8 KiB</c> before the 4 KiB-aligned end of the device. The first one whose magic and major version match wins.
/// </remarks>
public sealed record MdSuperblock(Guid ArrayUuid, int Level, int Layout,
    /// <summary>Chunk size in bytes.</summary>
    int ChunkBytes,
    /// <summary>Total members (active + spares).</summary>
    int RaidDisks,
    /// <summary>Byte offset of this member's data region.</summary>
    long DataOffset,
    /// <summary>This member's index in the array; <c>0xFFFF</c> for a spare.</summary>
    int Role)
{
    /// <summary>Probe the fixed v1.2 superblock offsets and parse the first one that magic-matches.</summary>
    public static MdSuperblock? Read(IBlockSource d)
    {
        // LBA 8 wins over 0 and the device tail - it is what real mdadm 1.2 writes by default.
        long[] candidates = [4096, 0, (d.Length & ~4095L) - 8192];
        foreach (long at in candidates)
        {
            if (at < 0 || at + 512 > d.Length) continue;
            byte[] sb = d.Read(at, 512);
            if (BinaryPrimitives.ReadUInt32LittleEndian(sb) != 0xA92B4EFCu) continue;       // "md magic"
            if (BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(4)) != 1) continue;       // v1 format
            var uuid = new Guid(sb.AsSpan(16, 16));
            int level = BinaryPrimitives.ReadInt32LittleEndian(sb.AsSpan(72));
            int layout = BinaryPrimitives.ReadInt32LittleEndian(sb.AsSpan(76));
            int chunk = (int)BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(88)) * 512;   // chunk_size in sectors
            uint rawDisks = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(92));
            if (rawDisks > 0xFFFE) continue;                                                  // roles are 16-bit; 0xFFFE/0xFFFF are reserved
            int raidDisks = (int)rawDisks;
            long dataOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(sb.AsSpan(128)) * 512; // data_offset (sectors)
            uint roleIndex = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(160));               // index into dev_roles
            long roleAt = at + 256 + (long)roleIndex * 2;                                             // this member's dev_roles entry
            if (roleAt + 2 > d.Length) continue;
            byte[] roleBytes = d.Read(roleAt, 2);
            if (roleBytes.Length < 2) continue;
            int role = BinaryPrimitives.ReadUInt16LittleEndian(roleBytes);
            return new MdSuperblock(uuid, level, layout, chunk, raidDisks, dataOffset, role);
        }
        return null;
    }

    /// <summary>Build a <see cref="RaidLayout"/> from a set of (possibly unordered) carved superblocks, keyed by role.</summary>
    /// <param name="superblocks">One <see cref="MdSuperblock"/> per member file, <c>null</c> where none was read. The array slot each
    /// member belongs to comes from its superblock <c>Role</c>, not from its position in this list.</param>
    /// <param name="members">Number of member files.</param>
    /// <returns><c>null</c> when the level code isn't one we model.</returns>
    public static RaidLayout? ToLayout(List<MdSuperblock?> superblocks, int members)
    {
        var first = superblocks.First(c => c is not null)!;
        RaidLevel? level = first.Level switch
        {
            0 => RaidLevel.Raid0, 1 => RaidLevel.Raid1, 5 => RaidLevel.Raid5,
            6 => RaidLevel.Raid6, 10 => RaidLevel.Raid10, -1 => RaidLevel.Jbod, _ => null,
        };
        if (level is null) return null;

        // Place each member in the array slot its superblock's role says it occupies. A spare (role 0xFFFF) is dropped -
        // it isn't part of the array's data layout.
        int[] order = Enumerable.Repeat(-1, first.RaidDisks).ToArray();
        for (int i = 0; i < superblocks.Count; i++)
        {
            var sb = superblocks[i];
            if (sb is not null && sb.Role < order.Length) order[sb.Role] = i;
        }
        var parity = first.Layout switch
        {
            0 => ParityLayout.LeftAsymmetric, 1 => ParityLayout.RightAsymmetric, 3 => ParityLayout.RightSymmetric,
            _ => ParityLayout.LeftSymmetric,                                                        // 2: left-symmetric
        };
        return new RaidLayout
        {
            Level = level.Value,
            StripeSize = Math.Max(first.ChunkBytes, 4096),
            Parity = parity,
            Order = order,
            DataOffset = first.DataOffset,
        };
    }
}
