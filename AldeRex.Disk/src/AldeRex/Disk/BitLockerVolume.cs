/*
 * Finds and parses BitLocker version-2 metadata on a block source, then turns a recovery password,
 * password, clear key or startup key file into a decrypting source. Open reads the boot sector and
 * tries the three metadata offsets it names. If none of them parse, it falls back to SearchBlocks,
 * which scans 512-byte boundaries for the signature. TryParseMetadata fills the header properties,
 * Protectors and the private entry lists. The Unlock methods read those lists to recover a 32-byte
 * volume master key with AES-CCM, and Wrap uses that key to decrypt the full-volume key entry, so
 * unlocking only works on an instance returned by Open.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Adapters;

namespace AldeRex.Disk;

/// <summary>
/// Обёртка над томом, зашифрованным BitLocker: чтение и разбор метаданных, снятие защиты,
/// построение расшифровывающего источника.
/// </summary>
public sealed class BitLockerVolume
{
    /// <summary>Размер блока метаданных BitLocker (64 КиБ).</summary>
    public const int MetadataBlockSize = 0x10000;

    /// <summary>
    /// Compared with the 16 bytes at 160..176 (after the signature) or at 424..440 (Vista layout)
    /// of the boot sector.
    /// </summary>
    public static readonly Guid BitLockerGuid = new(Messages.T());

    /// <summary>Исходный том.</summary>
    public IBlockSource Volume { get; }

    /// <summary>Версия метаданных (поддерживается только 2).</summary>
    public int Version { get; private set; }

    /// <summary>Размер сектора из boot-сектора (512, 1024, 2048 или 4096; по умолчанию 512).</summary>
    public int SectorSize { get; private set; } = 512;

    /// <summary>Метод шифрования из метаданных.</summary>
    public uint EncryptionMethod { get; private set; }

    /// <summary>Размер зашифрованного раздела в байтах.</summary>
    public long EncryptedSize { get; private set; }

    /// <summary>Смещения трёх копий метаданных, прочитанные из заголовка блока.</summary>
    public long[] MetadataOffsets { get; private set; } = Array.Empty<long>();

    /// <summary>Смещение резервной копии заголовка и метаданных.</summary>
    public long HeaderBackupOffset { get; private set; }

    /// <summary>Размер резервной копии заголовка и метаданных.</summary>
    public long HeaderBackupSize { get; private set; }

    /// <summary>
    /// VolumeId, Created and Description are set by a successful TryParseMetadata; Created falls
    /// back to DateTime.MinValue when the stored FILETIME is unusable.
    /// </summary>
    public Guid VolumeId { get; private set; }
    public DateTime Created { get; private set; }
    public string Description { get; private set; } = Messages.i();
    /// <summary>
    /// One entry per protector record with Kind 2 and Version 8, in metadata order; a duplicated
    /// GUID appears twice here but only once in datumsById.
    /// </summary>
    public List<BitLockerProtector> Protectors { get; } = [];
    /// <summary>
    /// Diagnostics gathered by Open and TryParseMetadata, including notes from failed parse
    /// attempts that come before a successful one.
    /// </summary>
    public List<string> Notes { get; } = [];

    /// <summary>True, если метаданные найдены сигнатурным поиском, а не по boot-сектору.</summary>
    public bool FoundBySearch { get; private set; }

    private static readonly byte[] BitLockerFsSignature = "-FVE-FS-"u8.ToArray();
    /// <summary>
    /// All top-level entries of the last parsed header; Wrap searches it for the encrypted
    /// full-volume key entry.
    /// </summary>
    private List<MetadataEntry> datums = [];
    /// <summary>
    /// Protector entries keyed by their GUID, used by every unlock path; a later duplicate GUID
    /// replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<Guid, MetadataEntry> datumsById = [];

    /// <summary>
    /// Private, so instances come only from Open, which guarantees a parsed header with at least
    /// one protector.
    /// </summary>
    private BitLockerVolume(IBlockSource volume) => Volume = volume;

    /// <summary>Human-readable encryption method.</summary>
    public string MethodText => EncryptionMethod switch
    {
        0x8000 => Messages.J(),
        0x8001 => Messages.j(),
        0x8002 => Messages.K(),
        0x8003 => Messages.k(),
        0x8004 => Messages.L(),
        0x8005 => Messages.l(),
        _ => $"{Messages.M()}{EncryptionMethod.ToString(Messages.d())}{Messages.E()}",
    };

    /// <summary>Быстрая проверка boot-сектора без ввода-вывода: сигнатура BitLocker или GUID тома Vista.</summary>
    public static bool Detect(ReadOnlySpan<byte> boot)
    {
        // At least 512 bytes are required because the Vista GUID check reads up to byte 440.
        if (boot.Length < 512) return false;
        return boot[3..11].SequenceEqual(BitLockerFsSignature) || new Guid(boot[424..440]) == BitLockerGuid;
    }

    /// <summary>Открыть том; если метаданные не найдены по смещениям из boot-сектора — поиском сигнатуры.</summary>
    public static BitLockerVolume Open(IBlockSource volume, CancellationToken ct = default)
    {
        var vol = new BitLockerVolume(volume);
        var boot = volume.Read(0, 512);
        var offsets = new List<long>();
        if (boot[3..11].SequenceEqual(BitLockerFsSignature))
        {
            // The sector size is a little-endian ushort at offset 11; any value other than the
            // four accepted sizes leaves the default of 512.
            var sector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11..));
            if (sector is 512 or 1024 or 2048 or 4096) vol.SectorSize = sector;
            // With the GUID at 160, the three offsets are read at 176, 184 and 192.
            if (new Guid(boot.AsSpan(160..176)) == BitLockerGuid)
                for (var i = 0; i < 3; i++)
                    offsets.Add(BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(176 + 8 * i)));
            else vol.Notes.Add(Messages.m());
        }
        else if (new Guid(boot.AsSpan(424, 16)) == BitLockerGuid) // Vista: GUID в конце
        {
            // The Vista layout keeps the GUID at 424 and the three offsets right after it, at 440,
            // 448 and 456.
            var sector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11..));
            if (sector is 512 or 1024 or 2048 or 4096) vol.SectorSize = sector;
            for (var i = 0; i < 3; i++)
                offsets.Add(BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(440 + 8 * i)));
        }
        // An offset is tried only if it is positive and a full 64 KiB block fits; the first copy
        // that parses wins, and the remaining copies are not read.
        foreach (var off in offsets)
            if (off > 0 && off + MetadataBlockSize <= volume.Length && vol.TryParseMetadata(off))
                return vol;
        // Only reached when no boot-sector offset parsed; SearchBlocks runs lazily, so the scan
        // stops at the first usable block.
        foreach (var (start, volumeStart) in SearchBlocks(volume, ct))
        {
            // Only blocks whose inferred volume start is 0 are accepted, because TryParseMetadata
            // reads offsets relative to this source.
            if (volumeStart != 0 || !vol.TryParseMetadata(start)) continue;
            vol.FoundBySearch = true;
            vol.Notes.Add($"{Messages.N()}{start.ToString(Messages.n())}{Messages.O()}");
            return vol;
        }
        throw new InvalidDataException(Messages.o());
    }

    /// <summary>Поиск блоков метаданных BitLocker сигнатурным сканированием по границам 512 байт.
    /// Валидный блок — «-FVE-FS-» с версией 2; для него подбирается начало тома, при котором
    /// подтверждается наибольшее число других копий метаданных.</summary>
    /// <returns>Смещение блока метаданных и предполагаемое начало тома.</returns>
    public static IEnumerable<(long Start, long VolumeStart)> SearchBlocks(
        IBlockSource src, CancellationToken ct = default, IProgress<double>? fraction = null)
    {
        // 8 MiB chunks are a multiple of 512, so every i below is also 512-aligned in absolute
        // terms, and a 64-byte window never crosses a chunk edge.
        var chunk = new byte[8 << 20];
        for (long origin = 0; origin < src.Length; origin += chunk.Length)
        {
            ct.ThrowIfCancellationRequested();
            int n = (int)Math.Min(chunk.Length, src.Length - origin);
            src.ReadTolerant(origin, chunk.AsSpan(0, n));
            // Windows with fewer than 64 bytes left in a short final chunk are skipped.
            for (var i = 0; i + 64 <= n; i += 512)
            {
                var s = chunk.AsSpan(i, 64);
                if (!s[..8].SequenceEqual(BitLockerFsSignature)) continue;
                if (BinaryPrimitives.ReadUInt16LittleEndian(s[10..]) != 2) continue;
                var start = origin + i;
                // Какая из трёх копий найдена, неизвестно — пробуем каждую и берём начало тома
                // с наибольшим числом подтверждённых сигнатурой остальных копий.
                var offs = new long[3];
                // Offsets at 32, 40 and 48 of the block are relative to the volume start, which is
                // unknown during the scan.
                for (var j = 0; j < 3; j++)
                    offs[j] = BinaryPrimitives.ReadInt64LittleEndian(s[(32 + 8 * j)..]);
                long bestStart = -1; var bestScore = -1;
                foreach (var off in offs)
                {
                    // Example: block found at 0x5200000 with offsets 0x100000, 0x200000 and
                    // 0x300000. Assuming it is the third copy gives start 0x5000000, and checking
                    // 0x5100000 and 0x5200000 scores 2; the other guesses look at offsets past the
                    // real copies and usually score lower.
                    var volumeStart = start - off;
                    if (off <= 0 || volumeStart < 0) continue;
                    var score = 0;
                    foreach (var o2 in offs)
                    {
                        // Duplicate offsets equal to the assumed one are also skipped, so they
                        // cannot confirm themselves.
                        if (o2 == off || o2 <= 0 || volumeStart + o2 + 8 > src.Length) continue;
                        try
                        {
                            // An unreadable location counts as unconfirmed rather than aborting
                            // the scan.
                            if (src.Read(volumeStart + o2, 512).AsSpan(0, 8).SequenceEqual(BitLockerFsSignature)) score++;
                        }
                        catch (IOException) { }
                    }
                    // The comparison is strict, so on a tie the earliest offset's start is kept; a
                    // score of 0 still beats the initial -1.
                    if (score > bestScore) { bestStart = volumeStart; bestScore = score; }
                }
                // Reached only when every offset is non-positive or would put the volume start
                // before 0.
                if (bestStart < 0) continue;
                yield return (start, bestStart);
            }
            // Reported once per chunk; the last report is exactly 1.0.
            fraction?.Report((origin + n) / (double)src.Length);
        }
    }

    /// <summary>
    /// Properties are assigned as parsing goes, so a failed attempt can leave partial values; a
    /// later successful attempt overwrites them, and the lists are cleared before they are
    /// refilled.
    /// </summary>
    private bool TryParseMetadata(long offset)
    {
        try
        {
            var blk = Volume.Read(offset, MetadataBlockSize);
            if (!blk.AsSpan(0, 8).SequenceEqual(BitLockerFsSignature)) return false;
            // Version is a ushort at offset 10, after the signature.
            Version = BinaryPrimitives.ReadUInt16LittleEndian(blk.AsSpan(10));
            // Разбираются только метаданные версии 2.
            if (Version != 2)
            {
                Notes.Add($"{Messages.P()}{Version}{Messages.p()}");
                return false;
            }
            EncryptedSize = BinaryPrimitives.ReadInt64LittleEndian(blk.AsSpan(16));
            // The backup size is this sector count times SectorSize, unless an entry with Kind 0xF
            // overrides it below.
            var entrySectors = BinaryPrimitives.ReadUInt32LittleEndian(blk.AsSpan(28));

            MetadataOffsets = new long[3]
            {
                BinaryPrimitives.ReadInt64LittleEndian(blk.AsSpan(32)),
                BinaryPrimitives.ReadInt64LittleEndian(blk.AsSpan(40)),
                BinaryPrimitives.ReadInt64LittleEndian(blk.AsSpan(48)),
            };
            HeaderBackupOffset = BinaryPrimitives.ReadInt64LittleEndian(blk.AsSpan(56));
            HeaderBackupSize = entrySectors * SectorSize;

            var header = blk.AsSpan(64);
            // The header starts at 64 and its size must lie between 0x30 and 0xFFC0. Since 64 +
            // 0xFFC0 = 0x10000, the entry slice always stays inside the 64 KiB block.
            var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(header);
            if (BinaryPrimitives.ReadUInt32LittleEndian(header[8..]) != 0x30
                || headerSize < 0x30 || headerSize > 0xFFC0) return false;
            VolumeId = new Guid(header.Slice(16, 16));
            // Only the low 16 bits are kept, matching the 0x8000–0x8005 range that MethodText
            // names.
            EncryptionMethod = BinaryPrimitives.ReadUInt32LittleEndian(header[36..]) & 0xFFFF;
            Created = Filetime(BinaryPrimitives.ReadInt64LittleEndian(header[40..]));

            datums = MetadataEntry.ParseEntries(header[0x30..(int)headerSize]);
            Protectors.Clear();
            datumsById.Clear();
            foreach (var d in datums)
            {
                // Protector payload: GUID at 0..16, FILETIME at 16..24, protection type at 26;
                // entries with at least 28 bytes guarantee those reads and the later AsSpan(26) in
                // the unlock methods.
                if (d.Kind == 2 && d.Version == 8 && d.Payload.Length >= 28)
                {
                    var id = new Guid(d.Payload.AsSpan(0, 16));
                    var type = (BitLockerProtection)BinaryPrimitives.ReadUInt16LittleEndian(d.Payload.AsSpan(26));
                    var created = Filetime(BinaryPrimitives.ReadInt64LittleEndian(d.Payload.AsSpan(16)));
                    Protectors.Add(new BitLockerProtector(id, type, created));
                    datumsById[id] = d;
                }
                else if (d.Kind == 7 && d.Version == 2)
                    Description = Encoding.Unicode.GetString(d.Payload).TrimEnd('\0');
                else if (d.Kind == 0xF && d.Version == 0xF && d.Payload.Length >= 16)
                {
                    HeaderBackupOffset = BinaryPrimitives.ReadInt64LittleEndian(d.Payload);
                    HeaderBackupSize = BinaryPrimitives.ReadInt64LittleEndian(d.Payload.AsSpan(8));
                }
            }
            // Metadata without any protector is treated as unusable, so Open moves on to the next
            // copy.
            return Protectors.Count > 0;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { return false; }
    }

    /// <summary>FILETIME в DateTime; неположительное или недопустимое значение — DateTime.MinValue.</summary>
    private static DateTime Filetime(long value)
    {
        try
        {
            // Out-of-range FILETIME values make FromFileTimeUtc throw ArgumentOutOfRangeException,
            // which the ArgumentException handler catches.
            return value > 0 ? DateTime.FromFileTimeUtc(value) : DateTime.MinValue;
        }
        catch (ArgumentException) { return DateTime.MinValue; }
    }

    /// <summary>UserKey из 48-значного ключа: 8 блоков по 6 цифр, каждый делится на 11, частное — два байта ключа.</summary>
    public static byte[]? RecoveryPasswordKey(string text)
    {
        // Separators are ignored; exactly 48 digits must remain, in 8 groups of 6.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        if (digits.Length != 48) return null;
        var key = new byte[16];
        for (var i = 0; i < 8; i++)
        {
            var v = int.Parse(digits.AsSpan(i * 6, 6));
            // Example: "000011" gives 1, written as bytes 01 00; 720885 = 11·65535 is the largest
            // allowed group, and 720896 = 11·65536 is rejected.
            if (v % 11 != 0 || v / 11 > 0xFFFF) return null;
            BinaryPrimitives.WriteUInt16LittleEndian(key.AsSpan(i * 2), (ushort)(v / 11));
        }
        return key;
    }

    /// <summary>Растяжение ключа: 0x100000 раундов SHA-256 над (последний хеш, ключ, соль, счётчик).</summary>
    internal static byte[] StretchPassword(byte[] key, ReadOnlySpan<byte> salt)
    {
        // Layout: [0..32] previous digest, [32..64] key, [64..80] salt, [80..88] counter. Callers
        // pass 32-byte SHA-256 digests as the key, which fill 32..64 exactly.
        var input = new byte[32 + 16 + 8 + 32];
        key.CopyTo(input, 32);
        salt[..16].CopyTo(input.AsSpan(64));
        Span<byte> digest = stackalloc byte[32];
        for (ulong counter = 0; counter < 0x100000; counter++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(input.AsSpan(80), counter);
            SHA256.HashData(input, digest);
            // The digest overwrites the first 32 bytes, so each round hashes the previous result;
            // the first round hashes 32 zero bytes there.
            digest.CopyTo(input);
        }
        return input[..32];
    }

    // AES-CCM: 12 байт nonce, 16 байт MAC, далее шифротекст.
    internal static byte[]? DecryptKeyBlob(byte[] key, byte[] datum)
    {
        // 36 = 12 nonce + 16 tag + at least 8 bytes of ciphertext; the plaintext length is the
        // datum length minus 28.
        if (datum.Length < 36) return null;
        var plain = new byte[datum.Length - 28];
        try
        {
            using var aes = new AesCcm(key);
            aes.Decrypt(datum.AsSpan(0, 12), datum.AsSpan(28), datum.AsSpan(12, 16), plain);
            return plain;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Разобрать расшифрованную запись ключа: метод шифрования и сам ключ.</summary>
    private static (uint Method, byte[] Fvek)? ParseFveKeyDatum(byte[]? datum)
    {
        if (datum == null || datum.Length < 12) return null;
        // Decrypted layout: ushort total size at 0, ushort 1 at 4, method at 8, key bytes from 12
        // up to the declared size, clamped to the buffer length.
        if (BinaryPrimitives.ReadUInt16LittleEndian(datum.AsSpan(4)) != 1) return null;
        var size = Math.Min((int)BinaryPrimitives.ReadUInt16LittleEndian(datum), datum.Length);
        return (BinaryPrimitives.ReadUInt32LittleEndian(datum.AsSpan(8)), datum[12..size]);
    }

    /// <summary>Вложенные записи защитника (после 28-байтного заголовка).</summary>
    private static List<MetadataEntry> ParseInnerDatums(MetadataEntry datum) => MetadataEntry.ParseEntries(datum.Payload.AsSpan(28));

    /// <summary>
    /// Tries every protector of the given type and returns the first key of exactly 32 bytes.
    /// </summary>
    private byte[]? Decrypt(BitLockerProtection type, byte[] baseKey)
    {
        foreach (var d in datumsById.Values)
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(d.Payload.AsSpan(26)) != (ushort)type) continue;
            var inner = ParseInnerDatums(d);
            // Salt comes from the entry with Version 3, bytes 4..20; the VMK blob is the entry
            // with Version 5.
            var salt = inner.FirstOrDefault(i => i.Version == 3 && i.Payload.Length >= 20);
            var vmk = inner.FirstOrDefault(i => i.Version == 5);
            if (salt == null || vmk == null) continue;
            if (ParseFveKeyDatum(DecryptKeyBlob(StretchPassword(baseKey, salt.Payload.AsSpan(4, 16)), vmk.Payload)) is { Fvek.Length: 32 } key)
                return key.Fvek;
        }
        return null;
    }

    /// <summary>Снятие защиты ключом восстановления (48 цифр).</summary>
    public BitLockerDecryptedSource UnlockWithRecoveryPassword(string password)
    {
        // The 16-byte user key is hashed to 32 bytes before stretching; an invalid password
        // returns null without touching the metadata.
        var userKey = RecoveryPasswordKey(password);
        return userKey == null ? null : Wrap(Decrypt(BitLockerProtection.RecoveryPassword,
            SHA256.HashData(userKey)), Messages.Q());
    }

    /// <summary>Снятие защиты паролем: двойной SHA-256 от пароля в UTF-16.</summary>
    public BitLockerDecryptedSource UnlockWithPassword(string password)
    {
        // The password is encoded as UTF-16LE and hashed with SHA-256 twice; the result goes
        // through the same stretch and decrypt path as the recovery password.
        var pw = SHA256.HashData(SHA256.HashData(Encoding.Unicode.GetBytes(password)));
        return Wrap(Decrypt(BitLockerProtection.Password, pw), Messages.q());
    }

    /// <summary>Снятие защиты незащищённым ключом, хранящимся в метаданных.</summary>
    public BitLockerDecryptedSource UnlockClearKey()
    {
        foreach (var d in datumsById.Values)
        {
            // Protection type 0 marks a protector whose key is stored unencrypted in its own inner
            // entries.
            if (BinaryPrimitives.ReadUInt16LittleEndian(d.Payload.AsSpan(26)) != 0) continue;
            var inner = ParseInnerDatums(d);
            // The 32 key bytes at 4..36 of the Version 1 entry are used directly as the AES key,
            // with no stretching.
            var clearKey = inner.FirstOrDefault(i => i.Version == 1 && i.Payload.Length >= 36);
            var vmk = inner.FirstOrDefault(i => i.Version == 5);
            if (clearKey == null || vmk == null) continue;
            if (ParseFveKeyDatum(DecryptKeyBlob(clearKey.Payload[4..36], vmk.Payload)) is { Fvek.Length: 32 } key)
                return Wrap(key.Fvek, Messages.R());
        }
        return null;
    }

    /// <summary>Startup key из datum-списка ключа запуска (BEK-файл).</summary>
    public BitLockerDecryptedSource UnlockWithStartupKey(byte[] bek)
    {
        if (bek.Length < 48) return null;
        // Startup key layout: uint total length at 0, then a 48-byte header, then entries up to
        // that length.
        var length = BinaryPrimitives.ReadUInt32LittleEndian(bek);
        if (length > bek.Length || length < 48) return null;
        // Each Version 9 entry carries a GUID at 0..16 and nested entries from 24; the GUID must
        // match a protector in this volume's metadata.
        foreach (var d in MetadataEntry.ParseEntries(bek.AsSpan(48, (int)length - 48)).Where(e => e.Version == 9 && e.Payload.Length > 24))
        {
            var id = new Guid(d.Payload.AsSpan(0, 16));
            var external = MetadataEntry.ParseEntries(d.Payload.AsSpan(24)).FirstOrDefault(i => i.Version == 1 && i.Payload.Length >= 36);
            if (external == null || !datumsById.TryGetValue(id, out var startup)) continue;
            var vmk = ParseInnerDatums(startup).FirstOrDefault(i => i.Version == 5);
            if (vmk == null) continue;
            if (ParseFveKeyDatum(DecryptKeyBlob(external.Payload[4..36], vmk.Payload)) is { Fvek.Length: 32 } key)
                return Wrap(key.Fvek, Messages.r());
        }
        return null;
    }

    /// <summary>Расшифровать FVEK ключом VMK и построить расшифровывающий источник.</summary>
    private BitLockerDecryptedSource Wrap(byte[]? vmk, string how)
    {
        // A null key from a failed unlock passes straight through as null, while a missing or
        // undecryptable full-volume key entry throws, which separates a wrong secret from damaged
        // metadata.
        if (vmk == null) return null;
        var fvekDatum = datums.FirstOrDefault(d => d.Kind == 3 && d.Version == 5)
            ?? throw new InvalidDataException(Messages.S());
        var parsed = ParseFveKeyDatum(DecryptKeyBlob(vmk, fvekDatum.Payload));
        if (parsed == null) throw new InvalidDataException(Messages.s());
        // A method of 0 inside the decrypted key falls back to the header's EncryptionMethod.
        return new BitLockerDecryptedSource(this, parsed.Value.Method != 0 ? parsed.Value.Method : EncryptionMethod, parsed.Value.Fvek, how);
    }
}
