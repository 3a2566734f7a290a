/*
 * Lists and generates report files for the current ransomware case in RwState.Current. Generation
 * checks the license, writes reports on a worker thread and opens the output folder, then the file
 * list is rebuilt. Any change to RwState.Current also triggers that rebuild.
 */
namespace AldeRex.UI.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AldeRex.Licensing;
using AldeRex.Ransomware;

// Report generation for the ransomware investigation, branded via RwState.Brand.
// Every entry point begins with the license gate.
public sealed class RwReportsViewModel : ObservableObject, IRefreshable
{
    private readonly Session Session;
    private readonly ObservableCollection<string> _files = new();
    private string _selected;
    private string _status = _Imports.GetString();

    public RwReportsViewModel(Session s)
    {
        Session = s;
        // Enabled only while the shared state holds a result; Refresh re-queries this.
        GenerateCommand = new AsyncRelayCommand(GenerateAndRefreshAsync, () => RwState.Current.HasResult);
        OpenCommand = new RelayCommand(() => { if (Selected != null) Session.Ui.OpenPath(Selected); }, () => Selected != null);
        OpenFolderCommand = new RelayCommand(() => { var c = RwState.Current.Case;
            // The subfolder is created first so OpenPath gets an existing path before any report
            // exists.
            if (c != null) { Directory.CreateDirectory(Path.Combine(c.Folder, _Imports.GetString_10())); Session.Ui.OpenPath(Path.Combine(c.Folder, _Imports.GetString_10())); } });
        // Refresh is routed through OnUi because it mutates the bound collection.
        RwState.Current.Changed += () => Session.Ui.OnUi(Refresh);
        Refresh();
    }

    public ObservableCollection<string> Files => _files;
    public AsyncRelayCommand GenerateCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    /// <summary>
    /// Re-evaluates OpenCommand so it tracks whether a file is picked.
    /// </summary>
    public string Selected { get => _selected; set { Set(ref _selected, value); OpenCommand.Refresh(); } }
    public string Status { get => _status; set => Set(ref _status, value); }

    public void Refresh()
    {
        _files.Clear();
        GenerateCommand.Refresh();
        var c = RwState.Current.Case;
        // Newest write time comes first; with no case or no subfolder the list stays empty.
        if (c != null && Directory.Exists(Path.Combine(c.Folder, _Imports.GetString_10())))
            foreach (var f in Directory.GetFiles(Path.Combine(c.Folder, _Imports.GetString_10())).OrderByDescending(File.GetLastWriteTime))
                _files.Add(f);
    }

    public static async Task<string> Generate(Session s)
    {
        // When the license denies the feature, the user is told why and nothing is written.
        if (!s.License.Allows(Feature.RansomwareReports)) { s.Ui.Inform(_Imports.GetString_10(), LicenseManager.Explain(Feature.RansomwareReports)); return null; }
        var c = RwState.Current.Case; var r = RwState.Current.Result;
        if (c == null || r == null) return null;
        var folder = await Task.Run(() => Reports.WriteAll(c, r, RwState.Brand));
        s.Ui.OpenPath(folder);
        return folder;
    }

    /// <summary>
    /// Failures are reported, not rethrown, and Refresh is skipped when generation throws.
    /// </summary>
    private async Task GenerateAndRefreshAsync() { try { await Generate(Session); Refresh(); } catch (Exception ex) { Session.Ui.Report(_Imports.GetString_10(), ex); } }
}
