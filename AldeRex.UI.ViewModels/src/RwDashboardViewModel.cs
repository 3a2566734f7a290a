/*
 * Builds the dashboard's view state from the shared RwState singleton. The headline names the
 * detected family, a stats list describes the case and the analysis, and a result list holds
 * summary rows tinted by tone. The constructor subscribes to State.Changed and routes each change
 * through session.Ui.OnUi to Refresh, which rebuilds both collections from scratch. EvidenceRow
 * wraps one EvidenceRef for a grid and writes role edits back into that shared reference.
 */
using System.Collections.ObjectModel;
using AldeRex.Ransomware;

namespace AldeRex.UI.ViewModels;

/// <summary>The hero entry point: who the family is, what the analysis found, and the one button that ends every path here.</summary>
public sealed class RwDashboardViewModel : ObservableObject, IRefreshable
{
    private readonly Session session; private readonly ShellViewModel shell;
    private readonly ObservableCollection<Line> result = [], stats = [];
    public RwState State => RwState.Current;

    public RwDashboardViewModel(Session s, ShellViewModel shell)
    {
        session = s; this.shell = shell;
        GoCommand = new RelayCommand(Go);
        ReportCommand = new AsyncRelayCommand(Report, CanReport);
        // Changed is raised on whichever thread altered the state, so Refresh goes through
        // session.Ui.OnUi before it touches the bound collections.
        State.Changed += () => session.Ui.OnUi(Refresh);
        Refresh();
    }

    public string Headline => State.Result is not null ? State.Result.Family : Res.Text.RwNoAnalysis;
    /// <summary>
    /// There are three cases: no result gives the no-analysis text, and a result with a FamilyId
    /// gives the confidence with no decimals plus its Reports.Confidence wording, so 87.6 gives
    /// "88% · …". A result without a FamilyId gives the unknown-family text.
    /// </summary>
    public string HeadlineSub => State.Result is null
        ? Res.Text.RwNoAnalysisSub
        : State.Result.FamilyId is not null
            ? $"{State.Result.Confidence:F0}% · {Ransomware.Reports.Confidence(State.Result)}"
            : Res.Text.RwFamilyUnknown;

    public ObservableCollection<Line> Result => result;
    public ObservableCollection<Line> Stats => stats;

    public RelayCommand GoCommand { get; }
    public AsyncRelayCommand ReportCommand { get; }

    public void Refresh()
    {
        // Each call rebuilds the rows. The notifications and ReportCommand.Refresh keep the
        // headline bindings and the command's enabled state in step with State.Result.
        result.Clear(); stats.Clear();
        OnPropertyChanged(nameof(Headline)); OnPropertyChanged(nameof(HeadlineSub));
        ReportCommand.Refresh();

        var c = State.Case;
        stats.Add(new Line(Res.Text.RwColCase, c?.Id ?? Res.Text.RwNoCase));
        stats.Add(new Line(Res.Text.RwColCustomer, c is null ? Res.Text.RwNoCase : $"{c.Customer}{(c.Company.Length > 0 ? " · " + c.Company : "")}"));
        stats.Add(new Line(Res.Text.RwColIncident, c?.IncidentDate?.ToString(RwPolicy.DateFormat) ?? Res.Text.RwNoCase));

        var analysis = State.Result;
        // With no result, only one files row follows the three case rows. It picks open-case,
        // no-evidence or has-evidence text, then returns.
        if (analysis is null) { stats.Add(new Line(Res.Text.RwColFiles, c is null ? Res.Text.RwOpenCaseFirst : c.Evidence.Count == 0 ? Res.Text.RwNoEvidence : Res.Text.RwHasEvidence)); return; }
        stats.Add(new Line(Res.Text.RwColAnalyzed, $"{analysis.FilesAnalyzed.ToString(Res.Text.RwCountFormat)} / {analysis.FilesSeen.ToString(Res.Text.RwCountFormat)}"));
        stats.Add(new Line(Res.Text.RwColEncrypted, analysis.EncryptedFiles.ToString(Res.Text.RwCountFormat)));
        stats.Add(new Line(Res.Text.RwColNotes, $"{analysis.Notes.Count}"));
        // At most four extensions are shown, the highest counts first. An empty set shows the
        // no-case placeholder.
        stats.Add(new Line(Res.Text.RwColAppended, analysis.AppendedExtensions.Count == 0 ? Res.Text.RwNoCase : string.Join(Res.Text.RwColSep, analysis.AppendedExtensions.OrderByDescending(kv => kv.Value).Take(4).Select(kv => kv.Key))));
        stats.Add(new Line(Res.Text.RwColCandidates, $"{analysis.Candidates.Count}"));
        stats.Add(new Line(Res.Text.RwColApproach, analysis.Stopped ? Res.Text.RwColApproachCancelled : string.Format(Res.Text.RwColApproachInFmt, analysis.Duration, Res.Text.RwColApproachElapsed), analysis.Stopped ? Res.Text.RwToneWarn : Res.Text.RwToneOk));

        foreach (var (k, v) in Ransomware.Reports.Summary(analysis))
        {
            // Only the potential row follows Recovery: None is danger, Open is warn, StableShadow
            // is ok, and any other value gets the map-unknown string. The key-behavior row warns
            // when no family was identified, and every other row is paper.
            var tone = k == Res.Text.RwKeyPotential ? analysis.Recovery == RecoveryPotential.None ? Res.Text.RwToneDanger
                      : analysis.Recovery == RecoveryPotential.Open ? Res.Text.RwToneWarn : analysis.Recovery == RecoveryPotential.StableShadow ? Res.Text.RwToneOk : Res.Text.RwMapUnknown
                : k == Res.Text.RwKeyKeyBehavior && analysis.FamilyId is null ? Res.Text.RwToneWarn : Res.Text.RwTonePaper;
            Result.Add(new Line(k.ToUpperInvariant(), v, tone));
        }
    }

    /// <summary>
    /// A null or non-string parameter navigates to the case page.
    /// </summary>
    private void Go(object? p) => shell.Navigate(p as string ?? RwPage.Case);
    private Task Report() => RwReportsViewModel.Generate(session);
    private bool CanReport() => State.HasResult;
}

/// <summary>One piece of evidence in a case, shown as a grid row.</summary>
public sealed class EvidenceRow : ObservableObject
{
    public required EvidenceRef Ref { get; init; }
    public string Path => Ref.Path;
    public string Kind => Ref.IsFolder ? Res.Text.RwPickFolder : Res.Text.RwPickFile;
    public string Role { get => Ref.Role.ToString(); set { if (Enum.TryParse<EvidenceRole>(value, out var r)) { Ref.Role = r; OnPropertyChanged(nameof(Role)); } } }
    /// <summary>
    /// Folders show no size. For files, 1536 bytes gives "1.5 KB".
    /// </summary>
    public string Size => Ref.IsFolder ? "" : RwState.Size(Ref.Size);
}
