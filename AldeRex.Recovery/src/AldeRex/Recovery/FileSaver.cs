/*
 * Copies recovered files into a destination folder, hashing each one as it is written, and records
 * one result row per file in a report and a timestamped CSV log. Files found through a file system
 * are written first and keep their original folder layout; carved files follow and are grouped
 * under a fixed folder by media category. The same byte total drives the progress fraction across
 * both loops. CheckDestination is a separate guard that warns when the destination sits next to
 * the source image or on the source disk.
 */
using System.Security.Cryptography;
using AldeRex.Carving;
using AldeRex.Core;
using AldeRex.Core.Safety;
using AldeRex.Disk;
using AldeRex.FileSystems;

namespace AldeRex.Recovery;

/// <summary>
/// 取回したファイルを書込み先へ保存する。
/// </summary>
public static class FileSaver
{
    public static SaveReport Save(
        IEnumerable<(IFileSystem fs, FsEntry entry, string relative)> files,
        IEnumerable<(IBlockSource src, CarvedFile file)> carved,
        string destination,
        IProgress<string>? progress = null,
        IProgress<double>? fraction = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(destination); // 置き場が無ければ作る。置けない置き場なら取回しを始められない

        var report = new SaveReport();
        var fileList = files.ToList();
        var carvedList = carved.ToList();
        // Progress is measured in bytes over both lists, so files of 300 and 700 bytes report 0.3
        // and then 1.0; an empty run reports 1 instead of dividing by zero.
        var total = fileList.Sum(static f => f.entry.Size) + carvedList.Sum(static f => f.file.Media.Length);
        long done = 0;

        foreach (var (fs, entry, relative) in fileList)
        {
            ct.ThrowIfCancellationRequested();
            // 元の相対経路の下へ再現する（文書\契約\a.pdf → 〜\<保存先>\文書\契約\a.pdf）。
            var folder = PathSafety.SafeCombine(destination, relative.Split('\\', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => PathSafety.SanitizeFileName(s)!).ToArray());
            Directory.CreateDirectory(folder);
            // WriteOne opens with CreateNew and would fail on an existing name, so a free name is
            // picked here first.
            var outPath = PathSafety.UniquePath(Path.Combine(folder, PathSafety.SanitizeFileName(entry.Name)!));
            progress?.Report(Strings.Saving + entry.Name);
            report.Items.Add(WriteOne(outPath,
                stream => fs.CopyContent(entry, stream, ct),
                entry.Modified, destination));
            done += entry.Size;
            fraction?.Report(total == 0 ? 1 : (double)done / total);
        }

        foreach (var (src, file) in carvedList)
        {
            ct.ThrowIfCancellationRequested();
            // Carved files have no original path, so they are grouped by category; their names are
            // built from category, number and extension.
            var folder = Path.Combine(destination, "按文件整段找到", file.Media.Category);
            Directory.CreateDirectory(folder);
            var outPath = PathSafety.UniquePath(Path.Combine(folder, file.Name));
            progress?.Report(Strings.Saving + file.Name);
            report.Items.Add(WriteOne(outPath,
                stream => src.CopyExtents([new Extent(file.Media.Offset, file.Media.Length)], file.Media.Length, stream, ct),
                null, destination));
            done += file.Media.Length;
            fraction?.Report(total == 0 ? 1 : (double)done / total);
        }

        // The log is written only after both loops finish, so a cancellation or an unhandled error
        // leaves no log.
        var logPath = Path.Combine(destination,
            $"{Branding.ProductName} Save Log {DateTime.Now:yyyyMMdd-HHmmss}.csv");
        WriteLog(report, logPath);
        return report;
    }

    private static SaveItem WriteOne(string path, Func<Stream, long> copy, DateTime? stampTime,
        string destination)
    {
        var relative = Path.GetRelativePath(destination, path);
        try
        {
            // The CryptoStream passes every byte to the file and to SHA-256 at once, so the hash
            // matches exactly what reached the disk.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
            using var sha = SHA256.Create();
            using var tee = new CryptoStream(stream, sha, CryptoStreamMode.Write);
            var unreadable = copy(tee);
            // The hash and the stream length are only final after the last block is flushed.
            tee.FlushFinalBlock();
            var sha256 = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
            var size = stream.Length;
            if (stampTime is { } t)
            {
                stream.Close(); // 閉じてから時刻を付ける
                try { File.SetLastWriteTime(path, t); }
                catch (IOException) { /* 時刻が付けられないのは小さなことだ。ファイルは取回せている */ }
            }
            return new SaveItem(relative, size, sha256, unreadable, unreadable > 0 ? Strings.PartialStatus : Strings.CompleteStatus);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SaveItem(relative, 0, "", 0, Strings.FailedStatus);
        }
    }

    private static void WriteLog(SaveReport report, string logPath)
    {
        // Overwrites any file of that name and writes a UTF-8 byte order mark; each cell passes
        // through CsvText.Cell.
        using var writer = new StreamWriter(logPath, false, new System.Text.UTF8Encoding(true));
        writer.WriteLine(Strings.LogHeader);
        foreach (var item in report.Items)
            writer.WriteLine(string.Join(Strings.CsvSeparator,
                new[] { item.Path, item.Size.ToString(), item.Sha256, item.UnreadableBytes.ToString(), item.Status }
                    .Select(CsvText.Cell)));
    }

    // ---- 書込み先の守り ----

    /// <summary>
    /// 書込み先が取回し元と同じ場所に置かれていないかを確かめる。
    /// 置かれていれば警告を返す（null は問題なし）。
    /// </summary>
    public static string? CheckDestination(
        string destination, int? sourceDiskNumber, string? sourceImagePath, IReadOnlyList<LogicalDriveInfo> drives)
    {
        // Both paths are made absolute before being compared.
        var dest = Path.GetFullPath(destination);
        // The image's folder itself or one inside it: "D:\img2" is not inside "D:\img".
        if (sourceImagePath is not null &&
            (dest + Path.DirectorySeparatorChar).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(Path.GetFullPath(sourceImagePath))!) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            Path.GetDirectoryName(Path.GetFullPath(sourceImagePath))!.Length > 3) // ルート以外
            return Strings.DestinationIsImageWarning;

        // Only drive-letter paths are checked against the source disk number; paths without a
        // letter skip this test.
        if (sourceDiskNumber is { } diskNo && dest.Length >= 2 && dest[1] == ':')
        {
            var volume = drives.FirstOrDefault(d => char.ToUpperInvariant(d.Letter) == char.ToUpperInvariant(dest[0]));
            if (volume is not null && volume.DiskNumber == diskNo)
                return $"{dest[0]}:\\ 是取回来源卡上的分区。" +
                       "請把取回，置在**別のディスクまたはCDなど**的磁盘上。";
        }
        return null;
    }
}

/// <summary>
/// 取回しできた容積。
/// </summary>
public sealed class VolumeResult
{
    public required string Name { get; init; }
    public required IFileSystem FileSystem { get; init; }
    public required VolumeOrigin Origin { get; init; }
    /// <summary>開始バイト（来源のバイト列 [byte]）。</summary>
    public long Offset { get; init; }
    /// <summary>長さ [byte]。</summary>
    public long Length { get; init; }

    /// <summary>
    /// Sizes are shown in decimal GB with one decimal, so 32,000,000,000 bytes reads 32.0, and the
    /// label is added only when it is not empty.
    /// </summary>
    public string Title => Origin switch
    {
        VolumeOrigin.LostPartition => $"【発見】{FileSystem.Kind}区画{(FileSystem.Label.Length > 0 ? "・" + FileSystem.Label : "")}（約{Length / 1e9:F1}GB）",
        VolumeOrigin.FormattedRecords => $"【初始化痕跡】{Name}",
        _ => $"{Name}  —  {FileSystem.Kind}{(FileSystem.Label.Length > 0 ? "・" + FileSystem.Label : "")}（約{Length / 1e9:F1}GB）"
    };
}

/// <summary>
/// 拾上げで見つかったファイル。
/// </summary>
public sealed record CarvedFile(CarvedMedia Media, int Number)
{
    /// <summary>
    /// Number is padded to four digits, so 7 gives "_0007"; the category in the singular leads, so a
    /// photo is "photo_0007.jpg" and an audio file "audio_0007.mp3".
    /// </summary>
    public string Name => $"{Media.Category.TrimEnd('s').ToLowerInvariant()}_{Number:0000}{Media.Extension}";
}
