/*
 * Turns one link of a disk chain into display text, reading the file size from disk on each
 * access.
 */
using AldeRex.Disk;

namespace AldeRex.UI.ViewModels;

/// <summary>A row of the Sources &amp; Chains chain view.</summary>
public sealed class ChainRow : ObservableObject
{
    public required int Level { get; init; }
    public required DiskLink Link { get; init; }
    public required int Count { get; init; }
    public string File => Link.FileName;
    public string Format => Link.Format;
    public string Size => PhysicalDiskInfo.SizeText(new FileInfo(Link.Path).Length);
    /// <summary>
    /// Level 0 of several, last level, or middle; Count 3, Level 1 gives the middle text plus 1.
    /// </summary>
    public string Role => Level == 0 && Count > 1 ? ia.lk.gC() : Level == Count - 1 ? (Count > 1 ? ia.lk.gb() : ia.lk.ax()) : ia.lk.gB() + (Count - 1 - Level);
}
