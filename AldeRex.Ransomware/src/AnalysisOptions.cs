/*
 * Analysis settings with defaults: 300 files, a 4 GiB HashLimit (4,294,967,296 bytes), both scan
 * switches on.
 */
namespace AldeRex.Ransomware;

public sealed class AnalysisOptions
{
    public int  MaxFiles        { get; set; } = 300;
    public long HashLimit       { get; set; } = 4L * 1024 * 1024 * 1024;
    public bool FullDatabaseScan { get; set; } = true;
    public bool YaraOnEncryptedFiles { get; set; } = true;
}
