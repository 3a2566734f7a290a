using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AldeRex.Disk;

/// <summary>
/// The plain view of a BitLocker volume, decrypted sector by sector with the FVEK. Methods:
/// 0x8000/0x8001 AES-128/256-CBC with the Elephant diffuser, 0x8002/0x8003 AES-128/256-CBC,
/// 0x8004/0x8005 AES-128/256-XTS. The first HeaderBackupSize bytes are read from their relocated
/// copy at HeaderBackupOffset, and data at or past EncryptedSize
/// (a conversion still under way) is plain; the metadata blocks and the place of the relocated
/// header read as zeros. Disposing it leaves the volume open.
/// </summary>
public sealed class BitLockerDecryptedSource : IBlockSource
{
    private readonly BitLockerVolume volume;
    private readonly uint method;
    private readonly Aes data = Aes.Create();
    private readonly Aes? tweak;

    public BitLockerDecryptedSource(BitLockerVolume volume, uint method, byte[] fvek, string how)
    {
        this.volume = volume;
        this.method = method;
        How = how;
        var (keyLength, hasTweak) = method switch
        {
            0x8000 => (16, true), 0x8001 => (32, true),
            0x8002 => (16, false), 0x8003 => (32, false),
            0x8004 => (16, true), 0x8005 => (32, true),
            _ => throw new NotSupportedException($"BitLocker method 0x{method:X4} is not supported."),
        };
        // Elephant keeps its sector key at byte 32; XTS's second key follows the first.
        var tweakAt = method is 0x8000 or 0x8001 ? 32 : keyLength;
        if (fvek.Length < (hasTweak ? tweakAt + keyLength : keyLength))
            throw new InvalidDataException("The BitLocker key is too short for its method.");
        data.Key = fvek[..keyLength];
        if (hasTweak)
        {
            tweak = Aes.Create();
            tweak.Key = fvek[tweakAt..(tweakAt + keyLength)];
        }
    }

    public string How { get; }
    public string Name => $"{volume.Volume.Name} ({How})";
    public long Length => volume.Volume.Length;
    public int SectorSize => volume.SectorSize;

    public int ReadAt(long offset, Span<byte> into)
    {
        if (offset < 0 || offset >= Length) return 0;
        var want = (int)Math.Min(into.Length, Length - offset);
        var ss = SectorSize;
        var sector = new byte[ss];
        for (var done = 0; done < want;)
        {
            var logical = (offset + done) / ss * ss;
            var inside = (int)(offset + done - logical);
            var n = Math.Min(want - done, ss - inside);
            ReadSector(logical, sector);
            sector.AsSpan(inside, n).CopyTo(into[done..]);
            done += n;
        }
        return want;
    }

    private void ReadSector(long logical, byte[] sector)
    {
        // The metadata blocks and the relocated header's own place hold no volume data.
        if (volume.MetadataOffsets.Any(m => m > 0 && logical >= m && logical < m + BitLockerVolume.MetadataBlockSize)
            || (logical >= volume.HeaderBackupOffset && logical < volume.HeaderBackupOffset + volume.HeaderBackupSize))
        {
            Array.Clear(sector);
            return;
        }
        var physical = logical < volume.HeaderBackupSize ? volume.HeaderBackupOffset + logical : logical;
        var unreadable = volume.Volume.ReadTolerant(physical, sector);
        if (unreadable == sector.Length || physical >= volume.EncryptedSize) return;
        Decrypt(sector, physical);
    }

    private void Decrypt(byte[] sector, long physical)
    {
        Span<byte> block = stackalloc byte[16];
        block.Clear();
        if (method is 0x8004 or 0x8005)
        {
            BinaryPrimitives.WriteInt64LittleEndian(block, physical / SectorSize);
            var t = tweak!.EncryptEcb(block.ToArray(), PaddingMode.None);
            var mask = new byte[sector.Length];
            for (var i = 0; i < mask.Length; i += 16)
            {
                t.CopyTo(mask, i);
                MultiplyByAlpha(t);
            }
            Xor(sector, mask);
            data.DecryptEcb(sector, sector, PaddingMode.None);
            Xor(sector, mask);
            return;
        }
        BinaryPrimitives.WriteInt64LittleEndian(block, physical);
        var iv = data.EncryptEcb(block.ToArray(), PaddingMode.None);
        data.DecryptCbc(sector, iv, sector, PaddingMode.None);
        if (tweak is null) return;
        var words = new uint[sector.Length / 4];
        for (var i = 0; i < words.Length; i++) words[i] = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(i * 4));
        DiffuserBDecrypt(words);
        DiffuserADecrypt(words);
        for (var i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(i * 4), words[i]);
        // The sector key: the tweak key over the offset, then over the offset with byte 15 set.
        var key = new byte[32];
        tweak.EncryptEcb(block, key.AsSpan(0, 16), PaddingMode.None);
        block[15] = 0x80;
        tweak.EncryptEcb(block, key.AsSpan(16, 16), PaddingMode.None);
        for (var i = 0; i < sector.Length; i++) sector[i] ^= key[i % 32];
    }

    /// <summary>Elephant diffuser B, decrypt direction: 3 cycles, rotations 0, 10, 0, 25.</summary>
    internal static void DiffuserBDecrypt(uint[] v)
    {
        var m = v.Length - 1;
        for (var cycle = 0; cycle < 3; cycle++)
            for (var i = 0; i < v.Length; i += 4)
            {
                v[i] += v[(i + 2) & m] ^ v[(i + 5) & m];
                v[i + 1] += v[(i + 3) & m] ^ uint.RotateLeft(v[(i + 6) & m], 10);
                v[i + 2] += v[(i + 4) & m] ^ v[(i + 7) & m];
                v[i + 3] += v[(i + 5) & m] ^ uint.RotateLeft(v[(i + 8) & m], 25);
            }
    }

    /// <summary>Elephant diffuser A, decrypt direction: 5 cycles, rotations 9, 0, 13, 0.</summary>
    internal static void DiffuserADecrypt(uint[] v)
    {
        var m = v.Length - 1;
        for (var cycle = 0; cycle < 5; cycle++)
            for (var i = 0; i < v.Length; i += 4)
            {
                v[i] += v[(i - 2) & m] ^ uint.RotateLeft(v[(i - 5) & m], 9);
                v[i + 1] += v[(i - 1) & m] ^ v[(i - 4) & m];
                v[i + 2] += v[i & m] ^ uint.RotateLeft(v[(i - 3) & m], 13);
                v[i + 3] += v[(i + 1) & m] ^ v[(i - 2) & m];
            }
    }

    /// <summary>The XTS tweak step: multiply by x in GF(2^128), little-endian.</summary>
    private static void MultiplyByAlpha(byte[] t)
    {
        var carry = 0;
        for (var i = 0; i < 16; i++)
        {
            var next = t[i] >> 7;
            t[i] = (byte)((t[i] << 1) | carry);
            carry = next;
        }
        if (carry != 0) t[0] ^= 0x87;
    }

    private static void Xor(byte[] a, byte[] b)
    {
        for (var i = 0; i < a.Length; i++) a[i] ^= b[i];
    }

    public void Dispose()
    {
        data.Dispose();
        tweak?.Dispose();
    }
}
