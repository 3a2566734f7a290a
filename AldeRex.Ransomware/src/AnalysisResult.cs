/*
 * Defines the serializable report of one analysis run: file counters, per-item lists, ranked
 * family candidates with the chosen family, encryption level and pattern, and recovery details.
 * Enum members are written to JSON by name through JsonStringEnumConverter rather than as numbers.
 * String members start as placeholder texts from Strings rather than null, and lists and
 * dictionaries start empty.
 */
using System.Text.Json.Serialization;

namespace AldeRex.Ransomware;

/// <summary>
/// One ranked family guess with its numeric Score, enum Confidence and the evidence texts behind
/// it.
/// </summary>
public sealed class CandidateSummary
{
    public string FamilyId { get; set; } = Strings.Unavailable;
    public string Family { get; set; } = Strings.Unavailable;
    public string? Variant { get; set; }
    public double Score { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ConfidenceLevel Confidence { get; set; }
    /// <summary>
    /// Evidence and EvidenceKinds are separate lists, and nothing in this class keeps their lengths
    /// or order matched.
    /// </summary>
    public List<string> Evidence { get; set; } = [];
    public List<string> EvidenceKinds { get; set; } = [];
}

public sealed class AnalysisResult
{
    public string CaseId { get; set; } = Strings.Unavailable;
    public DateTime Started { get; set; }
    public TimeSpan Duration { get; set; }
    public string Tool { get; set; } = Strings.Unavailable;

    public int FilesSeen { get; set; }
    public int FilesAnalyzed { get; set; }
    public int EncryptedFiles { get; set; }
    public int RenamedNotEncrypted { get; set; }

    /// <summary>
    /// Both dictionaries use the default string comparer, which is ordinal and case-sensitive, so
    /// keys differing only in case are counted separately.
    /// </summary>
    public Dictionary<string, int> AppendedExtensions { get; set; } = new();
    public Dictionary<string, int> TargetedTypes { get; set; } = new();
    public string? DominantExtension { get; set; }

    public List<RansomNote> Notes { get; set; } = [];
    public List<FileResult> Files { get; set; } = [];
    public List<PairResult> Pairs { get; set; } = [];
    public List<YaraHit> Yara { get; set; } = [];
    public List<SampleResult> Samples { get; set; } = [];
    public List<SqlFileReport> Databases { get; set; } = [];
    /// <summary>
    /// Nullable and unset by default, unlike the list members beside it, which start empty.
    /// </summary>
    public SqlComparison? ReferenceComparison { get; set; }
    public List<VirtualDiskReport> VirtualDisks { get; set; } = [];
    public List<VeeamReport> Backups { get; set; } = [];

    public List<CandidateSummary> Candidates { get; set; } = [];
    /// <summary>
    /// Family starts as the known-none text, while FamilyId starts null and Variant starts as the
    /// unknown text.
    /// </summary>
    public string Family { get; set; } = Strings.KnownNone;
    public string? FamilyId { get; set; }
    public string? Variant { get; set; } = Strings.Unknown;
    /// <summary>
    /// Confidence is the numeric value and ConfidenceLevel the enum grade; the class sets neither
    /// from the other.
    /// </summary>
    public double Confidence { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ConfidenceLevel ConfidenceLevel { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EncryptionLevel Level { get; set; }
    /// <summary>
    /// A plain string that is not kept in step with Level; LevelName gives the text that matches a
    /// level.
    /// </summary>
    public string LevelText { get; set; } = Strings.Unavailable;
    public string EncryptionType { get; set; } = Strings.Unavailable;
    public List<string> TypeEvidence { get; set; } = [];
    public string EncryptionPattern { get; set; } = Strings.Unavailable;
    public string HeaderState { get; set; } = Strings.Unavailable;
    public string DatabaseState { get; set; } = Strings.Unknown;
    /// <summary>
    /// ReferenceState defaults to the not-checked text, which differs from the unknown default of
    /// DatabaseState.
    /// </summary>
    public string ReferenceState { get; set; } = Strings.NotChecked;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RecoveryPotential Recovery { get; set; }
    public List<string> RecoveryReasons { get; set; } = [];
    public List<Decryptor> RecoveryMethods { get; set; } = [];
    public List<string> UniqueIndicators { get; set; } = [];

    public List<string> NextSteps { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public bool Stopped { get; set; }

    /// <summary>
    /// Maps each encryption level to its display text; any value outside Level0 to Level5 gets the
    /// unknown-level text instead of throwing.
    /// </summary>
    public static string LevelName(EncryptionLevel l)
        => l switch
        {
            EncryptionLevel.Level0 => Strings.Level0,
            EncryptionLevel.Level1 => Strings.Level1,
            EncryptionLevel.Level2 => Strings.Level2,
            EncryptionLevel.Level3 => Strings.Level3,
            EncryptionLevel.Level4 => Strings.Level4,
            EncryptionLevel.Level5 => Strings.Level5,
            _ => Strings.LevelUnknown
        };
}
