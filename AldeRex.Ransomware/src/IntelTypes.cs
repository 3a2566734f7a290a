using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using AldeRex.Core;

namespace AldeRex.Ransomware;

/// <summary>What is known of one ransomware family: the marks its attacks leave and what helps
/// against it.</summary>
public sealed class FamilyProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Set from the folder it was loaded from, never from the file.</summary>
    [JsonIgnore]
    public bool Custom { get; set; }
    public string? Created { get; set; }
    public List<string> Aliases { get; set; } = [];
    public List<string> Variants { get; set; } = [];
    public string FirstSeen { get; set; } = "";
    public List<ExtensionPattern> Extensions { get; set; } = [];
    /// <summary>A regex run on every encrypted file name.</summary>
    public string? FileNamePattern { get; set; }
    /// <summary>Regexes on the note's file name; "&lt;ext&gt;" stands for the dominant extension.</summary>
    public List<string> NoteNames { get; set; } = [];
    public List<string> NoteKeywords { get; set; } = [];
    public List<long> FooterBytes { get; set; } = [];
    /// <summary>A part of EncryptionMap.Describe() that this family's files show.</summary>
    public string? ObservedPattern { get; set; }
    public List<string> SampleHashes { get; set; } = [];
    public List<string> Indicators { get; set; } = [];
    public string Algorithms { get; set; } = "";
    public string Encryption { get; set; } = "";
    public List<Decryptor> Decryptors { get; set; } = [];
    public List<string> References { get; set; } = [];
    public string? Notes { get; set; }
}

/// <summary>An extension a family appends: a literal (".locky") or a regex.</summary>
public sealed class ExtensionPattern
{
    public const string Literal = "literal";
    public const string Pattern = "pattern";

    public string Kind { get; set; } = Literal;
    public string Value { get; set; } = "";
    /// <summary>Only this family uses it; a generic one (".encrypted") weighs less.</summary>
    public bool Specific { get; set; }
    public string? Note { get; set; }

    public bool Matches(string extension) => Kind == Pattern
        ? Regex.IsMatch(extension, Value, RegexOptions.IgnoreCase)
        : string.Equals("." + Value.TrimStart('.'), "." + extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
}

/// <summary>A known encrypted-file extension with its tier (Safe, Caution, Warning).</summary>
public sealed class ExtensionEntry
{
    public string Extension { get; set; } = "";
    public string Tier { get; set; } = "";
    public List<string> Families { get; set; } = [];
    public string? Note { get; set; }
}

/// <summary>The weights of the evidence kinds (0-100) and the confidence thresholds.</summary>
public sealed class ScoringConfig
{
    public Dictionary<string, double> Weights { get; set; } = [];
    /// <summary>The weight of a kind that Weights does not list.</summary>
    public double DefaultWeight { get; set; } = 25;
    public Dictionary<string, double> Thresholds { get; set; } = [];

    public double W(string kind) => Weights.TryGetValue(kind, out var w) ? w : DefaultWeight;
}

/// <summary>A published decryptor for a family; data only, nothing runs it.</summary>
public sealed class Decryptor
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Source { get; set; } = "";
    public string Compatibility { get; set; } = "";
    public string Requirements { get; set; } = "";
}

public static class Intel
{
    /// <summary>The name of the intelligence folder, beside the program and in the user's data.</summary>
    public const string FolderName = "Intelligence";
}

/// <summary>The branding of a report. Built from the product and the page texts; the web and mail
/// addresses come from Branding.</summary>
public sealed record ReportBrand(string Product, string Version, string Company, string Disclaimer, string CoverRule,
    string Stamp, string WatermarkColor)
{
    public string Website => Branding.Website;
    public string RecoveryWebsite => Branding.RecoveryWebsite;
    public string Email => Branding.SupportEmail;
    public string RecoveryBrand => Branding.RecoveryBrand;
}

/// <summary>The analysis of one MS-SQL data file.</summary>
public sealed class SqlFileReport
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Bytes past the last whole page.</summary>
    public long FooterBytes { get; set; }
    public long Pages { get; set; }
    public long Valid { get; set; }
    public long Encrypted { get; set; }
    public long Zero { get; set; }
    public long Other { get; set; }
    public double EncryptedPercent => Pages == 0 ? 0 : 100.0 * Encrypted / Pages;
    public Dictionary<string, int> PageTypes { get; set; } = [];
    public List<long> AllocationUnits { get; set; } = [];
    public SqlBootPage? Boot { get; set; }
    public bool FileHeaderValid { get; set; }
    public bool Stopped { get; set; }
    public List<(long Page, long Length)> EncryptedRuns { get; set; } = [];
    public List<SqlCriticalPage> Critical { get; set; } = [];
    public List<string> Evidence { get; set; } = [];
    public SqlDamage Damage { get; set; }
}

/// <summary>The boot page (page 9) of a database file.</summary>
public sealed record SqlBootPage(bool Valid, int Version, string VersionName, string Name, int Compatibility, int CreateVersion);

/// <summary>A page with a fixed role (file header, allocation maps, boot page) and its state.</summary>
public sealed record SqlCriticalPage(long Page, string Role, string State);

/// <summary>A damaged database against a clean reference of it.</summary>
public sealed class SqlComparison
{
    public bool SameVersion { get; set; }
    public List<string> Findings { get; set; } = [];
    public List<(long Page, string Type, string State)> LostSystemPages { get; set; } = [];
    /// <summary>Share of the reference's allocation units that the damaged file still has.</summary>
    public double SharedAllocationUnits { get; set; }
}
