using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using AldeRex.Recovery;

namespace AldeRex.Ransomware;

/// <summary>
/// Veeam Backup &amp; Replication .vbk/.vib inspection report.
/// </summary>
public sealed class VeeamReport
{
    public required string Path { get; init; }
    public long Size { get; init; }
    public int StorageFormat { get; set; }
    public bool HeaderSane { get; set; }
    /// <summary>
    /// Each slot records its position, whether its CRC checks and a short description.
    /// </summary>
    public List<(long Slot, bool Crc, string What)> Slots { get; } = new();
    /// <summary>
    /// Block-header density over the sampled regions; SamplesWithBlocks counts how many of the
    /// Samples held any headers.
    /// </summary>
    public double BlockHeadersPerMiB { get; set; }
    public int SamplesWithBlocks { get; set; }
    public int Samples { get; set; }
    public EncryptionMap Map { get; set; }
    public string Verdict { get; set; } = LangWords.lw.A();
    public List<string> Evidence { get; } = new();
}
