using AldeRex.Core;
using AldeRex.Disk;
using AldeRex.FileSystems;
using AldeRex.Raid;

namespace AldeRex.UI.ViewModels;

public sealed class RaidMember : ObservableObject, IDisposable
{
    public required IBlockSource Source { get; init; }
    public required string Title { get; init; }
    public string Size => PhysicalDiskInfo.SizeText(Source.Length);
    /// <summary>
    /// Each member owns its block source; disposing the row closes it.
    /// </summary>
    public void Dispose() => Source.Dispose();
}

public sealed record Choice<T>(T Value, string Text);

public sealed record CandidateRow(RaidLayout Layout, double Score, string Why)
{
    public string Text => Layout.Describe();
    /// <summary>
    /// A negative disk index marks a missing member; positions and disks are shown one-based, so
    /// the order -1, 0 reads "1.— eksik, 2.— Disk 1".
    /// </summary>
    public string Order => string.Join(", ", Layout.Order.Select((d, i) => $"{i + 1}.— {(d >= 0 ? $"Disk {d + 1}" : "eksik")}"));
    public string Status => Layout.Verified ? "Kanıtlandı" : "Belirsiz";
    public string Tone => Layout.Verified ? "Win" : "Warn";
}
