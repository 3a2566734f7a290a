/*
 * Assembles a RAID array from member block sources. Members come from picked image files.
 * Detection runs RaidDetector on a worker thread with the member sources and the missing count,
 * and turns its candidates into rows, selecting the first. Each selection builds a temporary
 * RaidSource to list the partitions and file systems it shows. Use builds another RaidSource from
 * the current members and chosen layout, makes it the session source, and moves to data recovery.
 * Members own their sources and dispose them when removed.
 */
using System.Collections.ObjectModel;
using AldeRex.Core;
using AldeRex.Disk;
using AldeRex.FileSystems;
using AldeRex.Raid;

namespace AldeRex.UI.ViewModels;

/// <summary>
/// Put an array together from its members: add member images, say how many are missing, detect the
/// layout (candidates best first, with the detector's log), look at what the chosen layout shows,
/// and use the array as the source.
/// </summary>
public sealed class RaidViewModel : ObservableObject
{
    private readonly Session session;
    private readonly ShellViewModel shell;
    private CandidateRow? selected;
    private int missing;
    private string status = "Add the member images, then detect.";

    public RaidViewModel(Session s, ShellViewModel shell)
    {
        session = s;
        this.shell = shell;
        AddFileCommand = new RelayCommand(AddFile);
        // The member's block source is disposed as it leaves the list.
        RemoveCommand = new RelayCommand(() => { if (SelectedMember is { } m) { Members.Remove(m); m.Dispose(); } });
        // Detection needs at least one member; AddMember refreshes this state.
        DetectCommand = new AsyncRelayCommand(DetectAsync, () => Members.Count > 0);
        UseCommand = new RelayCommand(Use, () => Selected is not null);
    }

    public ObservableCollection<RaidMember> Members { get; } = new();
    public ObservableCollection<CandidateRow> Candidates { get; } = new();
    public ObservableCollection<string> Log { get; } = new();
    public ObservableCollection<string> Preview { get; } = new();
    public RaidMember? SelectedMember { get; set; }
    public RelayCommand AddFileCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public AsyncRelayCommand DetectCommand { get; }
    public RelayCommand UseCommand { get; }

    /// <summary>How many members are absent; their data is rebuilt from parity.</summary>
    public int Missing { get => missing; set => Set(ref missing, Math.Max(0, value)); }
    public string Status { get => status; private set => Set(ref status, value); }
    public string CurrentText => Selected?.Text ?? "No layout chosen.";

    public CandidateRow? Selected
    {
        get => selected;
        set
        {
            // Any new selection re-raises CurrentText, rebuilds the preview for that layout and
            // re-evaluates Use, which needs a selection.
            Set(ref selected, value);
            OnPropertyChanged(nameof(CurrentText));
            ShowPreview();
            UseCommand.Refresh();
        }
    }

    public void AddMember(IBlockSource source, string title)
    {
        Members.Add(new RaidMember { Source = source, Title = title });
        DetectCommand.Refresh();
    }

    private void AddFile()
    {
        // A cancelled pick returns without adding anything.
        if (session.Ui.PickFile("Add a member image", DiskImage.Filter) is not { } path) return;
        try { AddMember(DiskImage.Open(path), Path.GetFileName(path)); }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        {
            // Only open failures of these four kinds are shown as an error; other exceptions
            // propagate.
            session.Ui.Error("Could not open that", e.Message);
        }
    }

    private async Task DetectAsync()
    {
        Candidates.Clear();
        Log.Clear();
        Status = "Detecting…";
        // The sources are copied into a list before Task.Run, so the worker never enumerates the
        // observable collection.
        var sources = Members.Select(m => m.Source).ToList();
        // The progress callback discards every update.
        var detection = await Task.Run(() => RaidDetector.Detect(sources, Missing, _ => { }));
        // Log and candidates are copied after the await, back on the calling context, in the
        // detector's order.
        foreach (var line in detection.Log) Log.Add(line);
        foreach (var c in detection.Candidates) Candidates.Add(new CandidateRow(c.Layout, c.Score, c.Why));
        Status = detection.Best is { } best ? "Best: " + best.Describe() : "No layout fits these members.";
        // Selects the first candidate, or null when there are none, which clears the preview and
        // disables Use.
        Selected = Candidates.FirstOrDefault();
    }

    /// <summary>The partitions and file systems the chosen layout shows.</summary>
    private void ShowPreview()
    {
        Preview.Clear();
        if (Selected is null) return;
        try
        {
            // Each preview builds its own array view over the current member sources.
            var array = new RaidSource(Members.Select(m => m.Source).ToList(), Selected.Layout);
            Preview.Add($"{PhysicalDiskInfo.SizeText(array.Length)} array");
            var parts = PartitionTable.Read(array);
            // With no partition table entries, the whole array is probed as a single range from
            // offset 0 to its length.
            foreach (var (offset, length, name) in parts.Count > 0
                         ? parts.Select(p => (p.Offset, p.Length, p.Display))
                         : [(0L, array.Length, "whole array")])
                Preview.Add($"{name}: {FileSystemDetector.Identify(new SubSource(array, offset, length)) ?? "no known file system"}");
        }
        catch (Exception e) when (e is IOException or InvalidDataException) { Preview.Add(e.Message); }
    }

    private void Use()
    {
        // The null-forgiving access relies on UseCommand being enabled only while a layout is
        // selected.
        var layout = Selected!.Layout;
        session.Source = new RecoverySource
        {
            Block = new RaidSource(Members.Select(m => m.Source).ToList(), layout),
            Kind = SourceKind.Image,
            Title = layout.Describe(),
        };
        session.Note("Working on the array " + layout.Describe());
        shell.Navigate(ModuleNav.DataRecovery);
    }
}

public sealed class RaidMember : ObservableObject, IDisposable
{
    public required IBlockSource Source { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Formatted from the source length each time it is read.
    /// </summary>
    public string Size => PhysicalDiskInfo.SizeText(Source.Length);
    public void Dispose() => Source.Dispose();
}

public sealed record Choice<T>(T Value, string Text);

public sealed record CandidateRow(RaidLayout Layout, double Score, string Why)
{
    public string Text => Layout.Describe();
    /// <summary>
    /// Positions are numbered from 1. A non-negative entry names a disk, also counted from 1, and a
    /// negative entry marks an absent member. For example, the order [1, -1] gives "1.— Disk 2, 2.—
    /// eksik".
    /// </summary>
    public string Order => string.Join(", ", Layout.Order.Select((d, i) => $"{i + 1}.— {(d >= 0 ? $"Disk {d + 1}" : "eksik")}"));
    public string Status => Layout.Verified ? "Kanıtlandı" : "Belirsiz";
    /// <summary>
    /// The text depends only on Layout.Verified: "Win" when true, "Warn" when false.
    /// </summary>
    public string Tone => Layout.Verified ? "Win" : "Warn";
}
