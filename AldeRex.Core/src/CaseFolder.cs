using System.Text.Json;
using AldeRex.Core.Safety;

namespace AldeRex.Core;

/// <summary>
/// One case on disk: <c>case.json</c> (the CaseInfo), <c>log.jsonl</c> (one evidence entry a line,
/// appended as it happens) and a <c>Reports</c> folder, all under Root.
/// </summary>
public sealed class CaseFolder
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private CaseFolder(string root, CaseInfo info)
    {
        Root = root;
        Info = info;
        Log = new CaseLog(Path.Combine(root, "log.jsonl"));
        Directory.CreateDirectory(Reports);
    }

    public string Root { get; }
    public CaseInfo Info { get; }
    public CaseLog Log { get; }
    public string Reports => Path.Combine(Root, "Reports");

    /// <summary>Opens the case with this id under casesRoot, or creates it when there is none.</summary>
    public static CaseFolder Open(string casesRoot, string caseId)
    {
        var root = PathSafety.SafeCombine(casesRoot, caseId);
        var file = Path.Combine(root, "case.json");
        if (File.Exists(file))
            return new CaseFolder(root, JsonSerializer.Deserialize<CaseInfo>(File.ReadAllText(file)) ?? new() { CaseId = caseId });
        Directory.CreateDirectory(root);
        var folder = new CaseFolder(root, new CaseInfo { CaseId = caseId });
        folder.Save();
        return folder;
    }

    public void Save() => File.WriteAllText(Path.Combine(Root, "case.json"), JsonSerializer.Serialize(Info, Json));
}

public sealed record EvidenceEntry(DateTime TimeUtc, EvidenceLevel Level, string Category, string Message);

/// <summary>The case's evidence log: what was done to the evidence, in order.</summary>
public sealed class CaseLog
{
    private readonly string path;
    private readonly List<EvidenceEntry> entries = new();

    internal CaseLog(string path)
    {
        this.path = path;
        if (File.Exists(path))
            foreach (var line in File.ReadLines(path))
                if (line.Length > 0 && JsonSerializer.Deserialize<EvidenceEntry>(line) is { } e) entries.Add(e);
    }

    public IReadOnlyList<EvidenceEntry> Entries => entries;

    public void Info(string category, string message) => Add(EvidenceLevel.Info, category, message);
    public void Warn(string category, string message) => Add(EvidenceLevel.Warning, category, message);
    public void Error(string category, string message) => Add(EvidenceLevel.Error, category, message);

    private void Add(EvidenceLevel level, string category, string message)
    {
        var e = new EvidenceEntry(DateTime.UtcNow, level, category, message);
        lock (entries)
        {
            entries.Add(e);
            File.AppendAllText(path, JsonSerializer.Serialize(e) + "\n");
        }
    }
}
