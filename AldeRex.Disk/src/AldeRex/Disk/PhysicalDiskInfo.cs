/*
 * Records describing a physical disk and a lettered volume, each giving its Win32 device path and
 * a one-line display string.
 */
namespace AldeRex.Disk;

public sealed record PhysicalDiskInfo(
    int Number, string Model, string Serial, long Size, string Bus, int SectorSize, bool IsSystem, string Letters)
{
    public string Path => $@"\\.\PhysicalDrive{Number}";
    public string Display =>
        $"磁盘 {Number}  {Model}  {SizeText(Size)}  [{Bus}]{(Letters.Length > 0 ? "  " + Letters : "")}{(IsSystem ? "  ★系统" : "")}";
    /// <summary>
    /// Decimal units are used: 1.5e12 gives "1.50 TB", 5e11 gives "500.0 GB" and 2.56e8 gives "256
    /// MB".
    /// </summary>
    public static string SizeText(long b) => b >= 1e12 ? $"{b / 1e12:F2} TB"
        : b >= 1e9 ? $"{b / 1e9:F1} GB" : $"{b / 1e6:F0} MB";
}

public sealed record LogicalDriveInfo(char Letter, string Label, string FileSystem, long Size, int DiskNumber)
{
    public string Path => $@"\\.\{Letter}:";
    public string Display => $"{Letter}:  {(Label.Length > 0 ? Label : "[无标签]")}  [{FileSystem}]  {PhysicalDiskInfo.SizeText(Size)}";
}
