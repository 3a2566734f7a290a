using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AldeRex.Core;
using AldeRex.Ransomware;

namespace AldeRex.UI.ViewModels;

/// <summary>
/// The active case's screen: the saved cases, the case's evidence and the running analysis.
/// </summary>
public sealed class RwCaseViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    private readonly ShellViewModel shell;
    private CancellationTokenSource? cancel;

    /// <summary>Creates the case screen over the shared session.</summary>
    public RwCaseViewModel(Session s, ShellViewModel shell)
    {
        session = s;
        this.shell = shell;
        // Create is enabled only when the customer has non-blank text; a change of Customer
        // re-checks it.
        CreateCommand = new(New, () => Customer.Trim().Length > 0);
        OpenCommand = new(() => { if (SelectedCase is { } c) Open(c); }, () => SelectedCase != null);
        DeleteCommand = new(Delete, () => SelectedCase != null && !Busy);
        AddFilesCommand = new(AddFiles, () => State.HasCase && !Busy);
        AddFolderCommand = new(AddReadableFolder, () => State.HasCase && !Busy);
        RemoveCommand = new(RemoveEvidence, () => SelectedEvidence != null && !Busy);
        // Analysis needs an open case with at least one evidence entry, and is disabled while a
        // run is in progress, so two runs never share the one cancellation source.
        AnalyzeCommand = new(AnalyzeAsync, () => State.HasCase && State.Case!.Evidence.Count > 0 && !Busy);
        // Cancelling only asks the running analysis to stop; the run ends on its own and reports
        // whether it was stopped.
        StopCommand = new(() => cancel?.Cancel(), () => Busy);
        Refresh();
    }

    /// <summary>The shared state.</summary>
    public RwState State { get => RwState.Current; }
    private readonly ObservableCollection<RansomCase> cases = [];
    private readonly ObservableCollection<EvidenceRow> evidence = [];

    /// <summary>The cases on the workstation.</summary>
    public ObservableCollection<RansomCase> Cases { get => cases; }

    /// <summary>The active case's evidence rows.</summary>
    public ObservableCollection<EvidenceRow> Evidence { get => evidence; }

    /// <summary>The evidence role names.</summary>
    public IReadOnlyList<string> Roles { get; } = Enum.GetNames<EvidenceRole>();

    /// <summary>Creates a case from the entered details.</summary>
    public RelayCommand CreateCommand { get; }

    /// <summary>Opens the selected case.</summary>
    public RelayCommand OpenCommand { get; }

    /// <summary>Deletes the selected case.</summary>
    public RelayCommand DeleteCommand { get; }

    /// <summary>Adds an evidence file.</summary>
    public RelayCommand AddFilesCommand { get; }

    /// <summary>Adds an evidence folder.</summary>
    public RelayCommand AddFolderCommand { get; }

    /// <summary>Removes the selected evidence.</summary>
    public RelayCommand RemoveCommand { get; }

    /// <summary>Runs the analysis.</summary>
    public AsyncRelayCommand AnalyzeCommand { get; }

    /// <summary>Stops the running analysis.</summary>
    public RelayCommand StopCommand { get; }
    private string customer = Str.None;

    /// <summary>Customer of the new case.</summary>
    public string Customer { get => customer; set { Set(ref customer, value); CreateCommand.Refresh(); } }
    private string company = Str.None;

    /// <summary>Company of the new case.</summary>
    public string Company { get => company; set => company = value; }
    private string analyst = Str.None;

    /// <summary>Analyst of the new case.</summary>
    public string Analyst { get => analyst; set => analyst = value; }
    private DateTime? incidentDate = DateTime.Today;

    /// <summary>Incident date of the new case.</summary>
    public DateTime? IncidentDate { get => incidentDate; set => incidentDate = value; }
    private string caseNotes = Str.None;

    /// <summary>Notes of the new case.</summary>
    public string CaseNotes { get => caseNotes; set => caseNotes = value; }
    private RansomCase? selectedCase;

    /// <summary>The selected case row.</summary>
    public RansomCase? SelectedCase { get => selectedCase; set { Set(ref selectedCase, value); OpenCommand.Refresh(); DeleteCommand.Refresh(); } }
    private EvidenceRow? selectedEvidence;

    /// <summary>The selected evidence row.</summary>
    public EvidenceRow? SelectedEvidence { get => selectedEvidence; set { Set(ref selectedEvidence, value); RemoveCommand.Refresh(); } }
    private bool busy;

    /// <summary>True while analysing.</summary>
    public bool Busy
    {
        get => busy;
        // Every command whose enablement reads Busy is re-evaluated here.
        private set { Set(ref busy, value); AnalyzeCommand.Refresh(); StopCommand.Refresh(); AddFilesCommand.Refresh(); AddFolderCommand.Refresh(); DeleteCommand.Refresh(); RemoveCommand.Refresh(); }
    }
    private double fraction;

    /// <summary>Analysis progress.</summary>
    public double Fraction { get => fraction; private set => Set(ref fraction, value); }
    private string status = Str.Ready;

    /// <summary>The status line.</summary>
    public string Status { get => status; set => Set(ref status, value); }

    /// <summary>Reloads the case list and the active case's evidence.</summary>
    public void Refresh()
    {
        // Cases are filed under the cases root of the Settings page.
        State.CasesRoot = session.Settings.CasesRoot;
        cases.Clear();
        foreach (var c in CaseStore.List(State.CasesRoot)) cases.Add(c);

        evidence.Clear();
        if (State.Case != null)
        {
            foreach (var r in State.Case.Evidence) evidence.Add(new EvidenceRow { Ref = r });
        }
        AnalyzeCommand.Refresh();
        AddFilesCommand.Refresh();
        AddFolderCommand.Refresh();
        CreateCommand.Refresh();
    }

    // -- Cases -------------------------------------------------------------
    private void New()
    {
        var c = CaseStore.Create(State.CasesRoot, new()
        {
            Customer = Customer.Trim(), Company = Company.Trim(), Analyst = Analyst.Trim(),
            IncidentDate = IncidentDate, Notes = CaseNotes
        });
        State.Case = c;
        // A new case starts with no result so an earlier case's analysis is not shown against it.
        State.Result = null;
        Status = Str.CaseOpened + c.Id + Str.CaseOpenedTail;
        Refresh();
    }

    private void Delete()
    {
        var c = SelectedCase!;
        if (!session.Ui.Confirm(Str.CaseDeleteTitle, Str.Delete + Str.Space + c.Id + Str.Question + c.Customer + Str.CaseDeleteTail)) return;
        try
        {
            CaseStore.Delete(State.CasesRoot, c);
            // Clearing the active case only when it is the deleted one keeps another open case
            // untouched.
            if (State.Case?.Id == c.Id) { State.Case = null; State.Result = null; }
            Status = Str.CaseOpened + c.Id + Str.CaseDeletedTail;
            SelectedCase = null;
            Refresh();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            session.Ui.Error(Str.CaseDeleteTitle, ex.Message);
        }
    }

    /// <summary>Opens a case from the list, with its saved analysis if any.</summary>
    public void Open(RansomCase c)
    {
        State.Case = c;
        // The result is null when the case has no saved analysis, which also clears any earlier
        // case's result.
        State.Result = CaseStore.LoadResult(c);
        Status = $"{Str.CaseOpened}{c.Id}{Str.CaseOpenedMid}{((State.Result != null) ? Str.CaseHasResult : Str.None)}{Str.CaseOpenedTail2}";
        Refresh();
    }

    // -- Evidence ----------------------------------------------------------
    /// <summary>Adds a file or folder to the active case and hashes it.</summary>
    public void Add(string path, bool folder, EvidenceRole role = EvidenceRole.Unknown)
    {
        if (State.Case == null) return;
        var r = new EvidenceRef { Path = path, IsFolder = folder, Role = role };
        if (!folder)
        {
            var fi = new FileInfo(path);
            // FileInfo.Length throws if the file is missing, so a path that vanished between
            // picking and adding fails here before anything is recorded.
            r.Size = fi.Length;
            // Only files of at most 256 MiB (256 << 20 = 268,435,456 bytes) are hashed; larger
            // ones keep their size and are added without a SHA-256.
            if (fi.Length <= 256L << 20) r.Sha256 = FileFacts.Read(path).Sha256;
        }
        // The case model and the bound rows are updated together so the grid matches the case
        // without a full reload.
        State.Case.Evidence.Add(r);
        Evidence.Add(new EvidenceRow { Ref = r });
        Save();
        AnalyzeCommand.Refresh();
    }

    private void AddFiles()
    {
        var f = session.Ui.PickFile(Str.PickEvidenceTitle, Str.PickEvidenceFilter);
        if (f != null) Add(f, false);
    }

    private void AddReadableFolder()
    {
        var d = session.Ui.PickFolder(Str.PickFolderAddTitle);
        if (d != null) Add(d, true);
    }

    private void RemoveEvidence()
    {
        if (SelectedEvidence == null) return;
        // The row's Ref is the same object held in the case, so removal by reference drops exactly
        // that entry.
        State.Case!.Evidence.Remove(SelectedEvidence.Ref);
        Evidence.Remove(SelectedEvidence);
        Save();
        AnalyzeCommand.Refresh();
    }

    private void Save()
    {
        if (State.Case != null) CaseStore.Save(State.Case);
    }
    // -- The analysis ------------------------------------------------------
    /// <summary>Runs the analysis off the UI thread.</summary>
    public async Task AnalyzeAsync()
    {
        var c = State.Case!;
        // The case is saved before the run so the stored evidence list matches what is analysed.
        Save();
        Busy = true;
        // A fresh source per run; it is cleared in the finally block so Stop has nothing to cancel
        // once the run ends.
        cancel = new();
        var ct = cancel.Token;
        // Progress captures the UI context here, so reports from the worker thread update Status
        // and Fraction on the UI thread.
        IProgress<(string, double)> p = new Progress<(string, double)>(p => { Status = p.Item1; Fraction = p.Item2; });
        try
        {
            // State.Intel is read once on the UI thread and handed to the worker as it was at
            // start.
            var intel = State.Intel;
            // The analysis runs on the thread pool to keep the UI responsive; cancellation is
            // passed through as the token.
            var r = await Task.Run(() => Analyzer.Run(c, intel, new(), p, ct));
            r.Tool = Branding.ProductName + Str.Space + Branding.Version;
            // The result is saved even when stopped, so a partial analysis is kept with the case.
            CaseStore.SaveResult(c, r);
            State.Result = r;
            Status = r.Stopped ? Str.Stopped : Str.Finished + r.Duration.ToString(Str.TimeFormat) + Str.Analysis + r.Family + Str.CaseOpenedTail2;
            // Only a completed run moves to the results screen; a stopped run stays here with its
            // status.
            if (!r.Stopped) shell.Navigate(Str.NavResults);
        }
        finally { Busy = false; cancel = null; }
    }
}

/// <summary>One row of the result's file table.</summary>
public sealed class RwFileRow
{
    /// <summary>The result row.</summary>
    public required FileResult Result { get; init; }

    /// <summary>File name.</summary>
    public string Name { get => Result.Facts.Name; }

    /// <summary>Formatted size.</summary>
    public string Size { get => RwState.Size(Result.Facts.Size); }

    /// <summary>The verdict text.</summary>
    public string Level { get => Str.LevelPrefix + (int)Result.Level; }

    /// <summary>The content state.</summary>
    public string State { get => Result.ContentState; }

    /// <summary>Grid foreground colour key.</summary>
    public string Tone { get => Result.Level == EncryptionLevel.None ? Str.ToneOk : ((int)Result.Level < 3 ? Str.ToneYellow : Str.ToneRed); }

    /// <summary>The 60-cell map as text colours.</summary>
    public string[] Cells { get => RwState.MapCells(Result.Map, 60); }
}
