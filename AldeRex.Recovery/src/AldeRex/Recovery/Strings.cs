namespace AldeRex.Recovery;

/// <summary>The texts the scan and the save write into progress lines, notes and the save log.</summary>
internal static class Strings
{
    public const string PartTable = "Reading the partition table…";
    public const string Unreadable = "unreadable";
    public const string UnknownFs = "no known file system (NTFS, exFAT, FAT).";
    public const string FsOpenError = "the file system could not be opened:";
    public const string TryCarving = "Try a deep scan to find files by content.";
    public const string Done = "Done in";
    public const string Existing = "files";
    public const string Deleted = "deleted";
    public const string Recovered = "found by content";
    public const string Stopped = "Stopped at";
    public const string Of = "of";
    public const string GBytes = "GB";
    public const string MBytes = "MB";
    // Kind keys of the boot-sector hits: compared with each other, so they must differ.
    public const string NtfsBoot = "NTFS";
    public const string ExFatBoot = "exFAT";
    public const string FatBoot = "FAT";
    // Starts with "Looking", so the scan page shows it on the status line only.
    public const string Scanned = "Looking through";
    public const string CarvedSoFar = "files found by content so far";
    public const string UnreadableSkipped = "unreadable sectors were skipped and read as zeros.";
    public const string Duplicates = "files found by content are already in a volume and were left out.";
    public const string NtfsAt = "NTFS volume rebuilt from its backup boot sector at";
    public const string At = "Volume at";
    public const string LostVolumes = "Looking for lost volumes…";
    public const string LostVolumeCandidates = "lost volume(s) found.";
    public const string Saving = "Saving ";
    public const string CompleteStatus = "Complete";
    public const string PartialStatus = "Partial";
    // SaveReport counts failures by this very text.
    public const string FailedStatus = "读失败";
    public const string CsvSeparator = ",";
    public const string LogHeader = "Path,Size,SHA-256,Unreadable bytes,Status";
    public const string DestinationIsImageWarning =
        "The destination is in the folder of the source image. Save to another disk, so that nothing is written where the source lies.";

    public static string RemainHours(TimeSpan left) => $"about {left.TotalHours:0.0} h left";
}
