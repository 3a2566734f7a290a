using System.Diagnostics;
using System.Text.Json;

namespace AldeRex.Disk;

/// <summary>
/// Datenträger- und Volume-Liste aus der JSON-Ausgabe von diskutil;
/// OpenDisk/OpenDrive öffnen das Gerät als Blockquelle.
/// </summary>
public static class Disks
{
    /// <summary>
    /// Runs diskutil and returns physical disks sorted by number and volumes sorted by letter;
    /// empty output gives two empty lists.
    /// </summary>
    public static (List<PhysicalDiskInfo> Physical, List<LogicalDriveInfo> Logical) List()
    {
        var psi = new ProcessStartInfo("diskutil", "list -plist -json physical")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var proc = Process.Start(psi)!;
        string json = proc.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting, so a full pipe cannot block the child; the
        // wait is capped at 60 seconds.
        proc.WaitForExit(60_000);

        var physical = new List<PhysicalDiskInfo>();
        var logical = new List<LogicalDriveInfo>();
        if (string.IsNullOrWhiteSpace(json)) return (physical, logical);

        using var doc = JsonDocument.Parse(json);
        // Letter is the first character of DeviceIdentifier; entries without one get '?' and are
        // dropped.
        var volumes = doc.RootElement.GetProperty("VolumesFromDisks").EnumerateArray()
            .Select(v => new LogicalDriveInfo(
                Str(v, "DeviceIdentifier").FirstOrDefault('?'),
                Str(v, "VolumeName"),
                Str(v, "DeviceIdentifier"),
                Int(v, "Size"),
                (int)Int(v, "DiskNumber")))
            .Where(v => v.Letter != '?')
            .ToList();

        // The system disk is the one holding the Windows folder's drive.
        char windowsDrive = Environment.GetFolderPath(Environment.SpecialFolder.Windows).FirstOrDefault();
        foreach (var d in doc.RootElement.GetProperty("AllDisksAndPartitions").EnumerateArray())
        {
            // DeviceIdentifier is text such as "disk2" (or a bare number); its first run of digits
            // is the disk number.
            string id = d.TryGetProperty("DeviceIdentifier", out var idv) ? idv.ToString() : "";
            int.TryParse(string.Concat(id.SkipWhile(c => !char.IsAsciiDigit(c)).TakeWhile(char.IsAsciiDigit)), out int number);
            // A numeric DeviceNode is a bus code mapped to a label by BusName; a string is used as is;
            // a missing one gives an empty path.
            string path = d.TryGetProperty("DeviceNode", out var node)
                ? node.ValueKind == JsonValueKind.Number ? BusName(node.GetInt32()) : node.ToString()
                : "";
            bool removable = Bool(d, "Removable") || Bool(d, "Ejectable");
            // A removable disk is never the system disk.
            bool system = !removable && volumes.Any(v => v.DiskNumber == number && v.Letter == windowsDrive);
            string letters = string.Join(" ", volumes
                .Where(v => v.DiskNumber == number)
                .Select(v => $"{v.Letter}:"));
            physical.Add(new PhysicalDiskInfo(
                number,
                Str(d, "MediaName"),
                Str(d, "VolumeName").Trim(),
                Int(d, "Size"),
                path,
                (int)Math.Max(512, Int(d, "LogicalBlockSize")),
                system,
                letters));
        }

        logical.AddRange(volumes.OrderBy(v => v.Letter));
        return (physical.OrderBy(p => p.Number).ToList(), logical);
    }

    private static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static long Int(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
    private static bool Bool(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    private static string BusName(int t) => t switch
    {
        7 => "USB", 12 => "Internal / NVMe", 13 => "Virtual",
        11 => "RAID", 17 => "Thunderbolt", 8 => "FireWire", 10 => "Virtual", 15 => "Disk image",
        _ => $"Bus {t}",
    };

    public static IBlockSource OpenDisk(PhysicalDiskInfo d) =>
        new DeviceSource(d.Path, d.Size, d.SectorSize, $"Disk {d.Number}: {d.Model}");
    /// <summary>
    /// Volumes are always opened with 512-byte sectors, whatever the disk reports.
    /// </summary>
    public static IBlockSource OpenDrive(LogicalDriveInfo d) =>
        new DeviceSource(d.Path, d.Size, 512, $"Volume {d.Letter}");
}
