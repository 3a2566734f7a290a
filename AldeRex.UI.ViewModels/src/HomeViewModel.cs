using AldeRex.Core;

namespace AldeRex.UI.ViewModels;

/// <summary>The first page: what is loaded and where to go next.</summary>
public sealed class HomeViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    private readonly ShellViewModel shell;

    public HomeViewModel(Session s, ShellViewModel shell)
    {
        session = s;
        this.shell = shell;
        NextCommand = new RelayCommand(() => this.shell.Navigate(NextKey));
    }

    public string Product => Branding.ProductName;
    public string Subtitle => Products.Current.Subtitle;
    public string SourceText => session.Source?.Title ?? "No source chosen yet.";
    public string ResultText => session.Result is { } r
        ? $"{r.Volumes.Count} volume(s), {r.AllFiles.Count():N0} files, {r.Carved.Count:N0} found by content"
        : "Not scanned yet.";
    public string CaseText => session.Case is { } c ? c.Info.CaseId : "No case yet.";
    public IReadOnlyList<string> Notes => session.Notes;

    /// <summary>Choose a source, then scan it, then look at the results.</summary>
    public string NextText => session.Source is null ? "Choose a disk or image" : session.Result is null ? "Scan the source" : "See what was found";
    private string NextKey => session.Source is null ? ia.lk.fV() : session.Result is null ? ModuleNav.DataRecovery : ModuleNav.Results;
    public RelayCommand NextCommand { get; }

    public void Refresh() => OnPropertyChanged("");
}
