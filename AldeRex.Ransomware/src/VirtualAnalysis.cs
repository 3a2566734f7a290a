/*
 * Assesses whether a virtual disk or a Veeam backup file has been encrypted by combining
 * structural checks with entropy maps. AnalyzeDisk resolves the disk chain and maps the entropy of
 * the first container file. It then scans the stitched image for guest file systems and turns the
 * file counts and encryption scope into a verdict. AnalyzeVeeam checks the file header and two
 * metadata slots, counts block-header signatures in evenly spaced 1 MiB samples, and builds an
 * entropy map. Each disk stage catches its own filtered exceptions as notes, so one failed stage
 * still leaves the rest of the report filled.
 */
using System.Buffers.Binary;
using System.Numerics;
using AldeRex.Disk;
using AldeRex.FileSystems;
using AldeRex.Recovery;

namespace AldeRex.Ransomware;

/// <summary>Оценка компрометации виртуального диска (VMDK сплошной/с дельтой) и резервной копии Veeam (.vbk).</summary>
public static class VirtualAnalysis
{
    public static VirtualDiskReport AnalyzeDisk(string path, IProgress<string>? progress = null,
                                                CancellationToken ct = default)
    {
        var r = new VirtualDiskReport { Path = path };
        DiskChain? chain = null;
        try
        {
            // If Resolve throws, chain stays null, so the guest scan below is skipped and the
            // entropy step reads the given path itself.
            chain = VirtualDiskChain.Resolve(path);
            r.Kind = chain.Top.Format;
            foreach (var l in chain.Links)
                r.Chain.Add($"{l.FileName} ({l.Format}{(l.Differencing ? ", дельта" : "")})");
            r.Notes.AddRange(chain.Notes);
            // A missing parent is recorded and also blocks the guest scan, since the stitched
            // image would be incomplete.
            if (chain.MissingParent != null) r.Notes.Add(chain.MissingParent);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        {
            r.Notes.Add("Цепочка дисков: " + e.Message);
        }

        // энтропия контейнера: для VMDK с дескриптором берётся файл первого экстента
        string ext0 = path;
        // Only the first extent that names a file is used, and it is resolved relative to the
        // directory of the given path.
        if (chain?.Top.Descriptor is { } d0)
            if (d0.Extents.FirstOrDefault(x => x.File != null) is { } fe)
                ext0 = Path.Combine(Path.GetDirectoryName(path)!, fe.File!);
        try
        {
            using var src = new ImageFileSource(ext0);
            // The format is detected from the first 4096 bytes, or the whole file if it is
            // smaller; when nothing matches, the vmdk format is assumed.
            var magic = Formats.FromMagic(src.Read(0, (int)Math.Min(4096, src.Length))) ?? Formats.All.First(f => f.Id == "vmdk");
            r.ContainerMap = EncryptionMapper.Build(src, magic, null, null, ct);
            r.Evidence.Add($"Контейнер {Path.GetFileName(ext0)}: {r.ContainerMap.Describe()}.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            r.Notes.Add("Энтропия слоёв: " + e.Message);
        }

        // FS гостя поверх сшитого дискового образа
        if (chain != null && chain.MissingParent == null)
        {
            try
            {
                // A volume's file count excludes directories.
                using var dc = VirtualDiskChain.Open(chain, 0);
                var scan = ScanEngine.Scan(dc, new ScanOptions(), progress, null, ct);
                foreach (var v in scan.Volumes)
                    r.GuestVolumes.Add((v.Title, v.FileSystem.AllEntries().LongCount(e => !e.IsDirectory), v.Origin.ToString()));
                r.Notes.AddRange(scan.Notes);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException)
            {
                r.Notes.Add("Анализ ВМ: " + e.Message);
            }
        }

        var anyFs = r.GuestVolumes.Sum(v => v.Files);
        // A null map or Unknown scope counts as not encrypted, so neither can produce an encrypted
        // verdict.
        bool encrypted = r.ContainerMap is { Scope: not EncryptionScope.NoEncryption and not EncryptionScope.Unknown };
        // There are four outcomes: readable guest files without encryption, an encrypted-looking
        // container with readable files, encryption with no FS, or neither. For example, one
        // volume with 1,200 files and NoEncryption scope gives the first.
        r.Verdict = !encrypted && anyFs > 0
            ? "данные гостя открываются штатно — ВМ не зашифрована"
            : encrypted && anyFs > 0
                ? $"контейнер похож на зашифрованный, но FS гостя читается: томов {r.GuestVolumes.Count}, {anyFs:N0} файлов"
                : encrypted ? "диск зашифрован — FS гостя не распознана" : "FS гостя не распознана";
        // Volumes whose origin is not Existing are tagged with that origin.
        if (r.GuestVolumes.Count > 0)
            r.Evidence.Add("Гостевые FS: " + string.Join(", ", r.GuestVolumes.Select(v => $"{v.File}: {v.Files:N0} файлов{(v.Origin == nameof(VolumeOrigin.Existing) ? "" : " (" + v.Origin + ")")}")) + ".");
        return r;
    }

    /// <summary>
    /// Standard reflected CRC-32, computed bit by bit; slots are matched against both this and
    /// Crc32C.
    /// </summary>
    static uint Crc32(ReadOnlySpan<byte> b)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var x in b)
        {
            crc ^= x;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>CRC-32C (Castagnoli).</summary>
    static uint Crc32C(ReadOnlySpan<byte> b)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var x in b) crc = BitOperations.Crc32C(crc, x);
        return ~crc;
    }

    public static VeeamReport AnalyzeVeeam(string path, CancellationToken ct = default)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var r = new VeeamReport { Path = path, Size = fs.Length };

        var head = new byte[272];
        // A file shorter than 272 bytes skips the header check, leaving HeaderSane false.
        if (fs.Read(head) == head.Length)
        {
            var version = BinaryPrimitives.ReadUInt32LittleEndian(head);
            var blockSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(267));
            // Only the low 16 bits of the first word form the storage format. A sane header needs
            // 5–64 and one of five block sizes from 256 KiB to 8 MiB.
            r.StorageFormat = (int)(version & 0xFFFF);
            r.HeaderSane = r.StorageFormat is >= 5 and <= 64
                        && blockSize is 256 * 1024 or 512 * 1024 or 1024 * 1024 or 4096 * 1024 or 8192 * 1024;
            r.Evidence.Add(r.HeaderSane
                ? $"Заголовок Veeam: storageVersion={r.StorageFormat}, blockSize={blockSize / 1024}КБ — валидный."
                : "Заголовок Veeam не опознан.");
        }

        // два слота метаданных подряд; CRC остатка слота проверяется как CRC-32 и как CRC-32C
        long slot = 4096;
        for (int s = 0; s < 2; s++)
        {
            var slotHeader = new byte[124];
            fs.Position = slot;
            if (fs.Read(slotHeader) < slotHeader.Length) break;
            uint spCrc = BinaryPrimitives.ReadUInt32LittleEndian(slotHeader);
            uint dm = BinaryPrimitives.ReadUInt32LittleEndian(slotHeader.AsSpan(4));
            uint nUuids = BinaryPrimitives.ReadUInt32LittleEndian(slotHeader.AsSpan(116));
            // With dm 1 and at most 32512 UUIDs, the slot length is 116 + n*16; otherwise 2976
            // entries are assumed. For n=10 that is 276 bytes, padded to 4096, so the second slot
            // is read at 8192. The fallback gives 47732, padded to 49152.
            long len = 116 + (dm == 1 && nUuids <= 32512 ? (int)nUuids : 2976) * 16;
            bool verified = false;
            if (dm == 1 && nUuids <= 32512)
            {
                var tail = new byte[120 + (int)nUuids * 16];
                fs.Position = slot + 4;
                // The CRC covers everything after the 4-byte CRC field; a short read leaves the
                // slot unverified.
                verified = fs.Read(tail) == tail.Length && (Crc32(tail) == spCrc || Crc32C(tail) == spCrc);
            }
            r.Slots.Add((slot, verified, verified ? "подтверждён" : dm == 1 && nUuids <= 32512 ? "структура ок, CRC не подтверждён" : "поврежден"));
            long pad = ((len + 4095) / 4096) * 4096;
            slot += pad;
        }

        // плотность сигнатур заголовков блоков по равномерным выборкам
        var window = new byte[1 << 20];
        long blocks = 0;
        // One sample per MiB, clamped to 1..256, so a 10 MiB file gives 10 samples.
        int samples = (int)Math.Min(256, Math.Max(1, fs.Length / (1 << 20)));
        for (int i = 0; i < samples; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Offsets step evenly from 0 to Length minus the window, so the first and last samples
            // cover the start and end of the file. Files no larger than the window are always read
            // from 0.
            fs.Position = fs.Length <= window.Length ? 0 : (fs.Length - window.Length) * i / Math.Max(1, samples - 1);
            int read = fs.Read(window);
            int hits = 0;
            // Every byte offset is tested, so a match crossing the window end is missed.
            for (int j = 0; j + 4 <= read; j++)
                if (window[j] == 0x0F && window[j + 1] == 0 && window[j + 2] == 0 && window[j + 3] == 0xF8) hits++;
            blocks += hits;
            if (hits > 0) r.SamplesWithBlocks++;
        }
        r.Samples = samples;
        // This is the average number of hits per sample, each sample at most 1 MiB.
        r.BlockHeadersPerMiB = blocks / (double)samples;

        // энтропийная карта по всему файлу
        using (var src = new ImageFileSource(path))
            r.Map = EncryptionMapper.Build(src,
                Formats.All.First(f => f.Id == "vbk"), null, null, ct);

        // A confirmed slot CRC plus a sane header gives the mildest verdict. Otherwise, any sample
        // with block headers means partial compromise.
        bool hdrOk = r.Slots.Any(s => s.Crc);
        r.Evidence.Add($"Данные: заголовки блоков найдены в {r.SamplesWithBlocks}/{r.Samples} выборках по 1 МиБ.");
        r.Verdict = hdrOk && r.HeaderSane ? "заголовок штатен, часть выборок видна"
            : r.SamplesWithBlocks > 0 ? "лёгкая/частичная компрометация — доступны выборки"
            : "контейнер зашифрован — непрозрачная обработка, восстановление из образа невозможно";
        return r;
    }
}
