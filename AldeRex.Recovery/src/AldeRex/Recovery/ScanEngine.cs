/*
 * Scans a block source for file systems and recoverable files, and collects everything into one
 * ScanResult. Scan opens each partition-table region, or the whole source when there is no table.
 * If no volume opened and the option is set, it searches for lost volumes near both ends of the
 * disk. In deep mode, GroundSweep reads the disk once in 8 MiB chunks, collecting boot-sector hits
 * and NTFS FILE positions and carving files as it goes. From those hits it then builds lost and
 * formatted volumes. Both search paths rely on LostVolumeAt, which shares the set of known volume
 * starts.
 */
using AldeRex.Carving;
using AldeRex.Disk;
using AldeRex.FileSystems;
using System.Buffers.Binary;

namespace AldeRex.Recovery;

/// <summary>Выполняет сканирование: таблица разделов, типизация томов, удалённые записи, глубокий carving, поиск утерянных томов.</summary>
public static class ScanEngine
{
    /// <summary>Полное сканирование. <paramref name="fraction"/> — прогресс 0..1 для глубокой фазы.</summary>
    public static ScanResult Scan(IBlockSource src, ScanOptions opt, IProgress<string>? progress = null,
        IProgress<double>? fraction = null, CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var res = new ScanResult { SourceName = src.Name, Deep = opt.Deep };
        progress?.Report(Strings.PartTable);

        // 1. Таблица разделов на корне
        res.Partitions.AddRange(Safe(() => PartitionTable.Read(src), new List<PartitionInfo>()));
        // Partition names are P plus the table index; an unreadable or invalid table is swallowed
        // by Safe and leaves the list empty.
        var regions = res.Partitions.Select(p => (p.Offset, p.Length, Name: $"P{p.Index}")).ToList();
        // With no table the whole source is a single region named after the source itself.
        if (regions.Count == 0)
            regions.Add((0, src.Length, src.Name)); // образ без таблицы — тома из boot sector

        // 2. Всё существующее ФС
        foreach (var (offset, length, name) in regions)
        {
            ct.ThrowIfCancellationRequested();
            var sub = new SubSource(src, offset, length, name);
            string? fsKind;
            try { fsKind = FileSystemDetector.Identify(sub); }
            catch (IOException e) { res.Notes.Add($"{name}: {Strings.Unreadable} - {e.Message}"); continue; }
            // An unrecognised region is only worth a note when a table exists; a raw image without
            // a boot sector is skipped silently and left to later phases.
            if (fsKind is null)
            {
                if (res.Partitions.Count > 0) res.Notes.Add($"{name}: {Strings.UnknownFs}");
                continue;
            }
            try
            {
                // Errors from opening a recognised file system become notes rather than aborting
                // the scan, so the remaining regions are still processed.
                var fs = FileSystemDetector.Open(sub, progress, ct);
                res.Volumes.Add(new VolumeResult { Name = name, FileSystem = fs, Origin = VolumeOrigin.Existing, Offset = offset, Length = length });
                foreach (var n in fs.Notes) res.Notes.Add($"{name}: {n}");
            }
            catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException)
            { res.Notes.Add($"{name}: {Strings.FsOpenError} {e.Message} {Strings.TryCarving}"); }
        }

        // 3. Ни одного тома не найдено — ищем потерянные тома
        if (res.Volumes.Count == 0 && opt.FindLostPartitions)
            FindLostVolumes(src, res, progress, ct);

        // 4. Глубокий проход: carving + поиск томов со снесённой таблицей — ОДНИМ проходом по диску
        if (opt.Deep)
            GroundSweep(src, opt, res, progress, fraction, ct);

        res.Duration = sw.Elapsed;
        // The deleted count is a subset of AllFiles; the carved count is only shown for deep
        // scans.
        progress?.Report($"{Strings.Done} {res.Duration:hh\\:mm\\:ss} · {res.AllFiles.Count()} {Strings.Existing}, {res.AllFiles.Count(f => f.Deleted)} {Strings.Deleted}" +
                         (opt.Deep ? $", {res.Carved.Count} {Strings.Recovered}" : "") + ".");
        return res;
    }

    /// <summary>
    /// Only IOException and InvalidDataException fall back to the default; any other exception
    /// still propagates to the caller.
    /// </summary>
    private static T Safe<T>(Func<T> f, T def) { try { return f(); } catch (Exception e) when (e is IOException or InvalidDataException) { return def; } }

    /// <summary>
    /// Один проход по диску: поиск загрузочных секторов потерянных томов и NTFS-записей FILE, плюс carving.
    /// Затем по накопленным находкам собираются тома, а из carving'а убираются файлы, уже найденные в томах.
    /// </summary>
    private static void GroundSweep(IBlockSource src, ScanOptions opt, ScanResult res,
                                    IProgress<string>? progress, IProgress<double>? fraction, CancellationToken ct)
    {
        // Offsets of volumes already opened; LostVolumeAt both checks and extends this set so one
        // start is never added twice.
        var existingStarts = res.Volumes.Select(v => v.Offset).ToHashSet();         // начала томов из таблицы
        var bootHits = new List<(long offset, string kind)>();                      // сигнатуры NTFS/exFAT/FAT в начале сектора
        var hitPositions = new List<long>();                                        // любой сектор с NTFS-сигнатурой FILE

        var stream = src.AsStream();
        // Each read takes 64 bytes past the 8 MiB step, but sector starts are limited to iMax, so
        // every sector is examined in exactly one chunk.
        var buf = new byte[8 * 1024 * 1024 + 64];
        long nextCarve = 0;
        int n = 0;
        var started = DateTime.UtcNow;
        for (long pos = 0; pos < src.Length; pos += 8 * 1024 * 1024)
        {
            // Cancellation stops only the disk sweep and records how far it got; the hits
            // collected so far are still turned into volumes below.
            if (ct.IsCancellationRequested) { res.StoppedEarly = true; res.Notes.Add($"{Strings.Stopped} {pos / 1e9:0.0} {Strings.Of} {src.Length / 1e9:0.0} {Strings.GBytes}."); break; }
            int len = (int)Math.Min(buf.Length, src.Length - pos);
            int unreadable = src.ReadTolerant(pos, buf.AsSpan(0, len));
            // Converts the unreadable byte count into sectors, using at least 512 bytes per
            // sector.
            if (unreadable > 0) res.UnreadableSectors += unreadable / Math.Max(512, src.SectorSize);
            int iMax = Math.Min(len, 8 * 1024 * 1024);
            for (int i = 0; i + 512 <= iMax; i += 512)
            {
                var s = buf.AsSpan(i);
                // A sector beginning with FILE is never tested as a boot sector, because the two
                // checks are an if/else pair.
                long absOff = pos + i;
                // граничные сигнатуры → кандидаты на тома (с последующей строгой валидацией)
                if (s[0] == (byte)'F' && s[1] == (byte)'I' && s[2] == (byte)'L' && s[3] == (byte)'E' && opt.FormattedNtfs)
                    hitPositions.Add(absOff);
                else if (s[510] == 0x55 && s[511] == 0xAA && opt.FindLostPartitions)
                {
                    if (NtfsFileSystem.Detect(s[..512])) bootHits.Add((absOff, Strings.NtfsBoot));
                    else if (ExFatFileSystem.Detect(s[..512])) bootHits.Add((absOff, Strings.ExFatBoot));
                    else if (FatFileSystem.Detect(s[..512])) bootHits.Add((absOff, Strings.FatBoot));
                }
                // carving: сектор похож на начало файла — пробуем определить файл; следующий поиск — после его конца
                if (opt.CarveFiles && absOff >= nextCarve && i + 12 <= len && MediaCarver.LooksLikeStart(s[..12]))
                {
                    // Probing is skipped inside the previous carved file, and the sector needs 12
                    // bytes available in the buffer for LooksLikeStart.
                    var m = MediaCarver.Probe(stream, absOff, src.Length);
                    if (m is not null && (opt.CarveCategories.Count == 0 || opt.CarveCategories.Contains(m.Category)))
                    {
                        res.Carved.Add(new CarvedFile(m, ++n));
                        // The next probe starts at the first sector boundary after the file. For
                        // example, offset 1000 with length 3000 ends at 4000, and
                        // (4000+511)/512*512 gives 4096.
                        nextCarve = ((m.Offset + m.Length + 511) / 512) * 512;
                    }
                }
            }

            // Progress counts only the sector-start range, not the 64-byte overlap.
            res.BytesScanned = pos + iMax;
            double f = (double)(pos + iMax) / src.Length;
            fraction?.Report(f);
            var elapsedSeconds = (DateTime.UtcNow - started).TotalSeconds;
            // A text report is sent once every 8 chunks, which is every 64 MiB. The time left is
            // elapsed/f minus elapsed: 10 s at f = 0.25 gives 40 − 10 = 30 s.
            if ((pos / (8L * 1024 * 1024)) % 8 == 0 && progress != null)
            {
                progress.Report($"{Strings.Scanned} {(pos + iMax) / 1e9:0.0} {Strings.Of} {src.Length / 1e9:0.0} {Strings.GBytes} · {f:0.0%}"
                                + (elapsedSeconds > 5 && f > 0 ? $" · {Strings.RemainHours(TimeSpan.FromSeconds(elapsedSeconds / f - elapsedSeconds))}" : "")
                                + $" · {res.Carved.Count} {Strings.CarvedSoFar}");
            }
        }
        // The token was replaced with None above, so lost-volume assembly and record scanning run
        // to completion even after a cancelled sweep.
        if (res.UnreadableSectors > 0) res.Notes.Add($"{res.UnreadableSectors} {Strings.UnreadableSkipped}");

        // === Поиск томов со снесённой таблицей разделов — уже по накопленным bootHits ===
        ct = CancellationToken.None;
        if (opt.FindLostPartitions)
            foreach (var (off, kind) in bootHits)
                LostVolumeAt(src, off, kind, res, existingStarts, bootHits, progress, ct);

        // === Форматированные (чужие) NTFS-тома — ищем только в окрестностях FILE-сигнатур ===
        if (opt.FormattedNtfs && hitPositions.Count > 0)
        {
            // The list is copied because new FormattedRecords volumes are appended to res.Volumes
            // inside the loop.
            foreach (var v in res.Volumes.Where(x => x.FileSystem is NtfsFileSystem && x.Origin != VolumeOrigin.FormattedRecords).ToList())
            {
                var ntfs = (NtfsFileSystem)v.FileSystem;
                // FILE hits are made relative to the volume, and any hit inside a non-sparse
                // extent of the live MFT is dropped, so only stray records from an earlier format
                // remain.
                var hits = hitPositions.Where(p => p >= v.Offset && p < v.Offset + v.Length).Select(p => p - v.Offset)
                    .Where(p => !ntfs.MftExtents.Any(e => !e.Sparse && p >= e.Offset && p < e.Offset + e.Length)).ToList();
                // Fewer than 8 stray records are not treated as evidence of a previous NTFS
                // volume.
                if (hits.Count < 8) continue;
                var fs = NtfsFileSystem.ScanForRecords(v.FileSystem.Volume, ntfs.ClusterSize,
                    ntfs.RecordSize, ntfs, progress, ct, hits);
                // The record-based volume is kept only if it yields at least one file rather than
                // only directories.
                if (fs.AllEntries().Any(e => !e.IsDirectory))
                    res.Volumes.Add(new VolumeResult { Name = v.Name, FileSystem = fs, Origin = VolumeOrigin.FormattedRecords, Offset = v.Offset, Length = v.Length });
            }
        }

        // === Убрать из carving'а всё, что вошло в тома ===
        var starts = res.Volumes.SelectMany(v => v.FileSystem.AllEntries().Where(e => !e.IsDirectory && e.Extents.Count > 0 && !e.Extents[0].Sparse)
                                                .Select(e => v.Offset + e.Extents[0].Offset)).ToHashSet();
        // Carved files are removed when their offset equals the absolute start of a file's first
        // non-sparse extent in any volume, so each file is listed once.
        var before = res.Carved.Count;
        res.Carved.RemoveAll(m => starts.Contains(m.Media.Offset));
        if (before > res.Carved.Count) progress?.Report($"{before - res.Carved.Count} {Strings.Duplicates}");
    }

    /// <summary>Снесённый том, локализованный по сигнатуре загрузочного сектора: чтение загрузочного сектора → ФС → запись.</summary>
    private static bool LostVolumeAt(IBlockSource src, long offset, string kind, ScanResult res,
        HashSet<long> existingStarts, List<(long offset, string kind)> bootHits, IProgress<string>? progress, CancellationToken ct)
    {
        // длина тома; для NTFS найденный сектор может быть бэкапным — ищем настоящее начало тома
        byte[] boot;
        try { boot = src.Read(offset, 512); }
        catch (IOException) { return false; }
        long length = 0;
        bool overlay = false;
        if (kind == Strings.NtfsBoot)
        {
            // Reads bytes per sector at 11 and the total sector count at 40, so sectorsTotal holds
            // the volume size in bytes; one more sector is added for the backup boot sector at the
            // end.
            int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
            long sectorsTotal = (long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(40)) * bytesPerSector;
            length = sectorsTotal + bytesPerSector;                                                            // + бэкап в последнем
            long? volumeStart = null;
            // The hit is tried first as the volume start, then as the backup at the end. With
            // 512-byte sectors and 2,000,000 sectors, the second candidate is offset −
            // 1,024,000,000.
            foreach (var start in new[] { offset, offset - sectorsTotal })
            {
                if (start < 0 || !IsNtfsCore(src, start, boot)) continue;
                volumeStart = start; break;
            }
            if (volumeStart is null) return false;
            // Overlay means the hit was the backup copy, so the volume is read through an
            // OverlaySource given the real start and these boot bytes.
            overlay = volumeStart.Value != offset;
            offset = volumeStart.Value;
        }
        else if (kind == Strings.ExFatBoot)
        {
            // exFAT volume length in sectors at 72, shifted by the bytes-per-sector exponent at
            // 108. For example, 1,000,000 sectors shifted by 9 gives 512,000,000 bytes.
            length = (long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(72)) << boot[108];
        }
        else // FAT: всего секторов (16- или 32-битное поле) × байт на сектор
        {
            // A zero 16-bit sector total at 19 means the 32-bit total at 32 holds the count.
            long total = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(19));
            if (total == 0) total = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(32));
            length = total * BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        }
        // Rejects known starts, empty sizes and volumes that would end more than 4096 bytes past
        // the source.
        if (existingStarts.Contains(offset) || length <= 0 || offset + length > src.Length + 4096 ||
            res.Volumes.Any(v => v.Offset == offset)) return false;
        // A FAT hit six sectors after another FAT hit is the FAT32 backup boot sector, so no
        // second volume is built from it.
        if (kind == Strings.FatBoot && bootHits.Any(b => b.offset == offset - 6L * 512 && b.kind == Strings.FatBoot)) return false; // бэкапный загрузочный сектор FAT32

        if (overlay)
        {
            // в начале тома уже тот же загрузочный сектор — подмена не нужна
            try { if (src.Read(offset, 512).AsSpan().SequenceEqual(boot)) overlay = false; }
            catch (IOException) { }
        }

        IBlockSource volumeSource = overlay ? new OverlaySource(src, offset, boot) : src;
        var label = overlay ? $"{Strings.NtfsAt} {offset / 1e6:0.0} {Strings.MBytes} (VolNNN+BAAD0000)" : $"{Strings.At} {offset / 1e6:0.0} {Strings.MBytes}";
        // The volume length is clamped to the source so a slightly oversized volume near the end
        // can still be opened.
        var sub = new SubSource(volumeSource, offset, Math.Min(length, src.Length - offset), label);
        try
        {
            var fs = FileSystemDetector.Open(sub, progress, ct);
            // A file system that parses but lists no entries is not reported as a lost volume.
            if (!fs.AllEntries().Any()) return false;
            res.Volumes.Add(new VolumeResult { Name = sub.Name, FileSystem = fs, Origin = VolumeOrigin.LostPartition, Offset = offset, Length = sub.Length });
            foreach (var n in fs.Notes) res.Notes.Add($"{label}: {n}");
            // Adding to the caller's set makes later hits at this start return false immediately.
            existingStarts.Add(offset);
            return true;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException) { return false; }
    }

    /// <summary>
    /// Поиск томов без таблицы разделов: загрузочные сектора в первых и последних 64 MiB диска, затем —
    /// в окрестностях 16 MiB вокруг каждого найденного тома, пока находятся новые тома.
    /// </summary>
    private static void FindLostVolumes(IBlockSource src, ScanResult res, IProgress<string>? progress, CancellationToken ct)
    {
        // Unlike GroundSweep, cancellation here throws out of the scan.
        progress?.Report(Strings.LostVolumes);
        {
            var hits = new List<(long offset, string kind)>();
            var known = new HashSet<long>();
            // hitSet records window starts already read, so the same neighbourhood is never read
            // twice.
            var hitSet = new HashSet<long>();
            void Scan(long from, long len)
            {
                // The start is aligned down to 512 and clamped at 0. For example, a volume at 10
                // MiB gives −6 MiB for the window before it, which becomes 0.
                from = Math.Max(0, from / 512 * 512);
                len = Math.Min(len, src.Length - from);
                if (len <= 0 || !hitSet.Add(from)) return;
                // The buffer is no larger than the window, and 8 MiB at most.
                var buf = new byte[Math.Min(len, 8 * 1024 * 1024)];
                long end = from + len;
                for (long p = from; p < end; p += buf.Length)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = (int)Math.Min(buf.Length, end - p);
                    // Unreadable parts are tolerated; the return value is not used here.
                    src.ReadTolerant(p, buf.AsSpan(0, n));
                    for (int i = 0; i + 512 <= n; i += 512)
                    {
                        var s = buf.AsSpan(i, 512);
                        if (s[510] != 0x55 || s[511] != 0xAA) continue;
                        if (NtfsFileSystem.Detect(s)) hits.Add((p + i, Strings.NtfsBoot));
                        else if (ExFatFileSystem.Detect(s)) hits.Add((p + i, Strings.ExFatBoot));
                        else if (FatFileSystem.Detect(s)) hits.Add((p + i, Strings.FatBoot));
                    }
                }
            }

            // The first and last 64 MiB are read first. On sources smaller than 64 MiB the second
            // window starts at 0, which hitSet skips.
            Scan(0, 64 * 1024 * 1024);
            Scan(src.Length - 64 * 1024 * 1024, 64 * 1024 * 1024);

            // Each pass retries every hit; volumes found in a pass widen the search by 16 MiB
            // before and after them, for at most 64 passes.
            for (int pass = 0; pass < 64; pass++)
            {
                int before = res.Volumes.Count;
                // обрабатываем копию списка найденных сигнатур
                foreach (var (off, kind) in hits.ToList())
                {
                    LostVolumeAt(src, off, kind, res, known, hits, progress, ct);
                }
                // The loop stops on the first pass that adds no volume.
                if (res.Volumes.Count == before) break;   // ничего нового опознать не удалось
                foreach (var v in res.Volumes.Skip(before).ToList())
                {
                    Scan(v.Offset + v.Length, 16 * 1024 * 1024);
                    Scan(v.Offset - 16 * 1024 * 1024, 16 * 1024 * 1024);
                }
            }
            // Counts all volumes, which at this point are only lost-volume finds, because this
            // runs only when no volume opened.
            if (res.Volumes.Count > 0) res.Notes.Add($"{res.Volumes.Count} {Strings.LostVolumeCandidates}");
        }
    }

    /// <summary>Проверка: от указанного начала тома MFT или её зеркало начинается с записи FILE.</summary>
    private static bool IsNtfsCore(IBlockSource src, long offset, byte[] boot)
    {
        int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        // A sectors-per-cluster byte above 128 is a negative exponent: 0xF4 (244) gives 1 << 12 =
        // 4096.
        int sectorsPerCluster = boot[13] <= 128 ? boot[13] : 1 << (256 - boot[13]);
        // Offsets 48 and 56 hold the cluster numbers of the MFT and its mirror; one FILE record at
        // either location is enough.
        foreach (int field in new[] { 48, 56 })
        {
            long at = offset + (long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(field)) * bytesPerSector * sectorsPerCluster;
            // Locations before 0 or past the end of the source are skipped rather than read.
            if (at < 0 || at + 4 > src.Length) continue;
            try { if (src.Read(at, 4).AsSpan().SequenceEqual("FILE"u8)) return true; } catch (IOException) { }
        }
        return false;
    }
}
