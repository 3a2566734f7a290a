using System.Buffers.Binary;
using System.Security.Cryptography;
using AldeRex.Disk;

namespace AldeRex.Tests.Disk;

/// <summary>
/// No tool here makes a BitLocker volume, so this writes a small one by the public FVE layout: a
/// -FVE-FS- boot sector, three metadata blocks with a recovery-password protector and the FVEK,
/// the first sectors relocated to a header backup, and every other sector in AES-128-XTS. Checked
/// once against Debian's dislocker, which decrypts it to the same plain sectors.
/// </summary>
public class BitLockerTests
{
    private const int Size = 4 << 20, Ss = 512, HeaderSectors = 16;
    private const long Hbo = 3 << 20;
    private static readonly long[] Meta = { 1 << 20, 3 << 19, 2 << 20 };

    private static byte[] Datum(ushort kind, ushort valueType, byte[] payload)
    {
        var d = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(d, (ushort)d.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(2), kind);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(4), valueType);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(6), 1);
        payload.CopyTo(d, 8);
        return d;
    }

    /// <summary>A key datum (value type 1) sealed with AES-CCM under key: nonce, tag, ciphertext.</summary>
    private static byte[] Sealed(byte[] key, uint method, byte[] secret)
    {
        var plain = new byte[12 + secret.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(plain, (ushort)plain.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(plain.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(plain.AsSpan(6), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(plain.AsSpan(8), method);
        secret.CopyTo(plain, 12);
        var blob = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var ccm = new AesCcm(key);
        ccm.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(28), blob.AsSpan(12, 16));
        return blob;
    }

    private static byte[] Stretch(byte[] key, byte[] salt)
    {
        var input = new byte[88];
        key.CopyTo(input, 32);
        salt.CopyTo(input, 64);
        for (ulong i = 0; i < 0x100000; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(input.AsSpan(80), i);
            SHA256.HashData(input).CopyTo(input, 0);
        }
        return input[..32];
    }

    private static void EncryptXts(byte[] fvek, Span<byte> sector, long physical)
    {
        using var k1 = Aes.Create(); k1.Key = fvek[..16];
        using var k2 = Aes.Create(); k2.Key = fvek[16..32];
        var t = new byte[16];
        BinaryPrimitives.WriteInt64LittleEndian(t, physical / Ss);
        t = k2.EncryptEcb(t, PaddingMode.None);
        for (var j = 0; j < sector.Length; j += 16)
        {
            var b = sector.Slice(j, 16);
            for (var i = 0; i < 16; i++) b[i] ^= t[i];
            k1.EncryptEcb(b, b, PaddingMode.None);
            for (var i = 0; i < 16; i++) b[i] ^= t[i];
            var carry = t[15] >> 7;
            for (var i = 15; i > 0; i--) t[i] = (byte)((t[i] << 1) | (t[i - 1] >> 7));
            t[0] = (byte)((t[0] << 1) ^ (carry != 0 ? 0x87 : 0));
        }
    }

    private static bool InMeta(long p) => Meta.Any(m => p >= m && p < m + BitLockerVolume.MetadataBlockSize);

    /// <summary>Writes the volume and returns what its plain view must read.</summary>
    internal static byte[] Write(string path, string recovery)
    {
        var plain = new byte[Size];
        new Random(3).NextBytes(plain);
        foreach (var m in Meta) plain.AsSpan((int)m, BitLockerVolume.MetadataBlockSize).Clear();
        var header = plain[..(HeaderSectors * Ss)];
        plain.AsSpan((int)Hbo, header.Length).Clear(); // the relocated header's place reads as zeros

        var fvek = RandomNumberGenerator.GetBytes(32);
        var vmk = RandomNumberGenerator.GetBytes(32);
        var salt = RandomNumberGenerator.GetBytes(16);
        var stretched = Stretch(SHA256.HashData(BitLockerVolume.RecoveryPasswordKey(recovery)!), salt);

        var stretch = new byte[20];
        salt.CopyTo(stretch, 4);
        var inner = Datum(0, 3, stretch).Concat(Datum(0, 5, Sealed(stretched, 0x2000, vmk))).ToArray();
        var protector = new byte[28 + inner.Length];
        Guid.NewGuid().ToByteArray().CopyTo(protector, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(protector.AsSpan(26), (ushort)BitLockerProtection.RecoveryPassword);
        inner.CopyTo(protector, 28);
        var virtualization = new byte[16];
        BinaryPrimitives.WriteInt64LittleEndian(virtualization, Hbo);
        BinaryPrimitives.WriteInt64LittleEndian(virtualization.AsSpan(8), HeaderSectors * Ss);
        var entries = Datum(2, 8, protector).Concat(Datum(3, 5, Sealed(vmk, 0x8004, fvek)))
            .Concat(Datum(0xF, 0xF, virtualization)).ToArray();

        var blk = new byte[BitLockerVolume.MetadataBlockSize];
        "-FVE-FS-"u8.CopyTo(blk);
        BinaryPrimitives.WriteUInt16LittleEndian(blk.AsSpan(8), (ushort)((64 + 0x30 + entries.Length + 15) / 16));
        BinaryPrimitives.WriteUInt16LittleEndian(blk.AsSpan(10), 2);
        BinaryPrimitives.WriteInt64LittleEndian(blk.AsSpan(16), Size);
        BinaryPrimitives.WriteUInt32LittleEndian(blk.AsSpan(28), HeaderSectors);
        for (var i = 0; i < 3; i++) BinaryPrimitives.WriteInt64LittleEndian(blk.AsSpan(32 + 8 * i), Meta[i]);
        BinaryPrimitives.WriteInt64LittleEndian(blk.AsSpan(56), Hbo);
        var info = blk.AsSpan(64);
        BinaryPrimitives.WriteUInt32LittleEndian(info, (uint)(0x30 + entries.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(info[4..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(info[8..], 0x30);
        BinaryPrimitives.WriteUInt32LittleEndian(info[12..], (uint)(0x30 + entries.Length));
        Guid.NewGuid().ToByteArray().CopyTo(info[16..]);
        BinaryPrimitives.WriteUInt32LittleEndian(info[36..], 0x8004);
        entries.CopyTo(info[0x30..]);

        var disk = new byte[Size];
        "-FVE-FS-"u8.CopyTo(disk.AsSpan(3));
        BinaryPrimitives.WriteUInt16LittleEndian(disk.AsSpan(11), Ss);
        for (var i = 0; i < 3; i++) BinaryPrimitives.WriteInt64LittleEndian(disk.AsSpan(176 + 8 * i), Meta[i]);
        disk[510] = 0x55; disk[511] = 0xAA;
        for (long p = HeaderSectors * Ss; p < Size; p += Ss)
        {
            if (InMeta(p)) continue;
            var sector = disk.AsSpan((int)p, Ss);
            (p >= Hbo && p < Hbo + header.Length ? header.AsSpan((int)(p - Hbo), Ss) : plain.AsSpan((int)p, Ss)).CopyTo(sector);
            EncryptXts(fvek, sector, p);
        }
        foreach (var m in Meta) blk.CopyTo(disk, m);
        File.WriteAllBytes(path, disk);
        return plain;
    }

    [Fact]
    public void A_recovery_password_unlocks_the_volume_and_the_plain_sectors_read_back()
    {
        using var dir = new TempDir();
        var rnd = new Random(5);
        var recovery = string.Join("-", Enumerable.Range(0, 8).Select(_ => (rnd.Next(0x10000) * 11).ToString("D6")));
        var expected = Write(dir["bl.img"], recovery);

        using var raw = new ImageFileSource(dir["bl.img"]);
        Assert.True(BitLockerVolume.Detect(raw.Read(0, 512)));
        var volume = BitLockerVolume.Open(raw);
        Assert.Equal(0x8004u, volume.EncryptionMethod);
        Assert.Equal(BitLockerProtection.RecoveryPassword, Assert.Single(volume.Protectors).Type);

        Assert.Null(volume.UnlockWithRecoveryPassword(string.Join("-", Enumerable.Repeat("000011", 8))));
        using var plain = volume.UnlockWithRecoveryPassword(recovery);
        Assert.NotNull(plain);
        Assert.True(expected.AsSpan().SequenceEqual(plain.Read(0, Size)));
    }
}
