using System.Text.Json;
using AldeRex.Core;
using AldeRex.Disk;
using AldeRex.FileSystems;
using AldeRex.Licensing;
using AldeRex.Recovery;

namespace AldeRex.UI.ViewModels;

/// <summary>What the program works on now: the source, the last scan, the case, the ticked files,
/// the licence and the settings. Changed fires when the source, the scan, the case, the notes or the
/// licence change, possibly off the UI thread; the results page tells of new ticks itself.</summary>
public sealed class Session
{
    private RecoverySource? source;
    private ScanResult? result;
    private SaveReport? lastSave;
    private readonly List<string> notes = [];

    public Session(IUiServices ui, AppSettings settings, LicenseManager license)
    {
        Ui = ui;
        Settings = settings;
        License = license;
        license.Changed += () => Changed?.Invoke();
    }

    public event Action? Changed;

    public IUiServices Ui { get; }
    public AppSettings Settings { get; }
    public LicenseManager License { get; }
    public Selection Selection { get; } = new();
    public CaseFolder? Case { get; private set; }
    public string? LastSaveFolder { get; set; }
    /// <summary>What was done, newest last.</summary>
    public IReadOnlyList<string> Notes => notes;

    public static bool IsAdministrator => Environment.IsPrivilegedProcess;

    /// <summary>The source owns its block: a new source closes the old one, and the ticks of the
    /// old source's results are dropped.</summary>
    public RecoverySource? Source
    {
        get => source;
        set
        {
            if (source is not null && !ReferenceEquals(source.Block, value?.Block)) source.Block.Dispose();
            source = value;
            Changed?.Invoke();
        }
    }

    public ScanResult? Result
    {
        get => result;
        set
        {
            result = value;
            Selection.Clear();
            Changed?.Invoke();
        }
    }

    public SaveReport? LastSave
    {
        get => lastSave;
        set { lastSave = value; Changed?.Invoke(); }
    }

    /// <summary>The open case, or a new one under the cases root.</summary>
    public CaseFolder EnsureCase()
    {
        if (Case is not null) return Case;
        Case = CaseFolder.Open(Settings.CasesRoot, CaseInfo.NewCaseId());
        Case.Info.Technician = Settings.Technician;
        Case.Info.Source = Source?.Title ?? "";
        Case.Save();
        Changed?.Invoke();
        return Case;
    }

    public void Note(string text)
    {
        notes.Add($"{DateTime.Now:HH:mm} {text}");
        Changed?.Invoke();
    }
}

/// <summary>The source to recover from: a disk, a volume, an image or a rebuilt array.</summary>
public sealed class RecoverySource
{
    public required IBlockSource Block { get; init; }
    public SourceKind Kind { get; init; }
    public required string Title { get; init; }
    public int? DiskNumber { get; init; }
    public string? Model { get; init; }
    public string? Serial { get; init; }
    public string? ImagePath { get; init; }
}

public sealed record NavItem(string Key, string Label, string Glyph);

/// <summary>The ticked files and carved files, keyed by their FsEntry or CarvedFile.</summary>
public sealed class Selection
{
    private readonly Dictionary<FsEntry, (IFileSystem fs, FsEntry entry, string relative)> files = [];
    private readonly HashSet<CarvedFile> carved = [];

    public int Count => files.Count + carved.Count;
    public long Bytes => files.Values.Sum(f => f.entry.Size) + carved.Sum(c => c.Media.Length);
    public IEnumerable<(IFileSystem fs, FsEntry entry, string relative)> Files => files.Values;
    public IEnumerable<CarvedFile> Carved => carved;

    public bool Contains(object key) => key is FsEntry e ? files.ContainsKey(e) : key is CarvedFile c && carved.Contains(c);

    /// <summary>Ticks a file of a file system; relative is its folder, with backslashes as the saver expects.</summary>
    public void Set(IFileSystem fs, FsEntry entry, string relative, bool on)
    {
        if (on) files[entry] = (fs, entry, relative);
        else files.Remove(entry);
    }

    public void Set(CarvedFile file, bool on)
    {
        if (on) carved.Add(file);
        else carved.Remove(file);
    }

    public void Clear()
    {
        files.Clear();
        carved.Clear();
    }
}

/// <summary>The user's settings, kept as JSON per product under the local application data and
/// saved whenever one changes.</summary>
public sealed class AppSettings
{
    private string? path;
    private string casesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AldeRex Cases");
    private bool darkTheme;
    private string? lastImageFolder, lastDestination;
    private string technician = "";

    public string CasesRoot { get => casesRoot; set { casesRoot = value; Save(); } }
    public bool DarkTheme { get => darkTheme; set { darkTheme = value; Save(); } }
    public string? LastImageFolder { get => lastImageFolder; set { lastImageFolder = value; Save(); } }
    public string? LastDestination { get => lastDestination; set { lastDestination = value; Save(); } }
    public string Technician { get => technician; set { technician = value; Save(); } }

    /// <summary>The settings of the current product from folder (by default the user's local
    /// application data); defaults when there are none or the file is damaged.</summary>
    public static AppSettings Load(string? folder = null)
    {
        var file = Path.Combine(folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeRex"),
            Products.Current.Id, "settings.json");
        AppSettings settings;
        try { settings = File.Exists(file) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file)) ?? new() : new(); }
        catch (JsonException) { settings = new(); }
        settings.path = file;
        return settings;
    }

    private void Save()
    {
        if (path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}
