using System.Collections.Generic;
using System.Linq;
using AldeRex.Disk;
using AldeRex.FileSystems;

namespace AldeRex.Recovery;

/// <summary>
/// Result of scanning one source: discovered partitions,
/// the file systems found on them, and the carved files.
/// </summary>
public sealed class ScanResult
{
    /// <summary>
    /// Defaults to an empty string rather than null, so callers can display it without a null
    /// check.
    /// </summary>
    public string SourceName { get; init; } = string.Empty;

    /// <summary>Partitions found during the scan.</summary>
    public List<PartitionInfo> Partitions { get; } = new();

    /// <summary>Volumes (file systems) detected on those partitions.</summary>
    public List<VolumeResult> Volumes { get; } = new();

    /// <summary>Files found by carving.</summary>
    public List<CarvedFile> Carved { get; } = new();

    /// <summary>
    /// Free-text remarks gathered during the scan; starts empty, so an empty list means nothing was
    /// recorded.
    /// </summary>
    public List<string> Notes { get; } = new();

    public bool Deep { get; set; }
    /// <summary>
    /// True when the scan ended before covering the whole source, so the lists may be partial.
    /// </summary>
    public bool StoppedEarly { get; set; }
    public System.TimeSpan Duration { get; set; }
    public long BytesScanned { get; set; }
    /// <summary>
    /// Count of sectors that failed to read; BytesScanned may still include their span.
    /// </summary>
    public int UnreadableSectors { get; set; }

    /// <summary>All named files across all volumes (convenience).</summary>
    public IEnumerable<FsEntry> AllFiles => Volumes.SelectMany(v => v.FileSystem.AllEntries()).Where(f => !f.IsDirectory);
}
