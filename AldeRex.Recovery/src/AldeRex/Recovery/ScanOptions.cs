using System.Collections.Generic;

namespace AldeRex.Recovery;

/// <summary>
/// Settings for one scan; FindLostPartitions, FormattedNtfs and CarveFiles default to on, Deep to
/// off.
/// </summary>
public sealed class ScanOptions
{
    /// <summary>Deep mode.</summary>
    public bool Deep { get; set; } = false;

    /// <summary>
    /// Find partitions that aren't recorded in the partition table.
    /// </summary>
    public bool FindLostPartitions { get; set; } = true;

    /// <summary>
    /// Treat the disk as a reformatted NTFS or exFAT volume.
    /// </summary>
    public bool FormattedNtfs { get; set; } = true;

    /// <summary>Also carve files by signature.</summary>
    public bool CarveFiles { get; set; } = true;

    /// <summary>Only carve these categories (empty = all).</summary>
    public HashSet<string> CarveCategories { get; } = new();
}
