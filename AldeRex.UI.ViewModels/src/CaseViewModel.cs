/*
 * Mirrors the session's case folder for editing. Refresh copies the folder's customer details into
 * the editable fields and rebuilds the log list. SaveInfo and WriteReport write the edited fields
 * back to the folder, save it, log the action and call Refresh again. Only Refresh raises change
 * notices for the fields, since their setters just store the value. When the session has no case
 * yet, Refresh presets only the technician from settings, and saving or reporting creates the case
 * through EnsureCase.
 */
using System.Collections.ObjectModel;
using AldeRex.Core;
using AldeRex.Recovery;
using AldeRex.Reports;

namespace AldeRex.UI.ViewModels;

/// <summary>The case folder and audit log.</summary>
public sealed class CaseViewModel : ObservableObject, IRefreshable {
    private readonly Session session;
    private string customerName = ia.lk.a();
    private string phoneNumber = ia.lk.a();
    private string technician = ia.lk.a();
    private string notes = ia.lk.a();

    /// <summary>Initializes a new instance of the <see cref="CaseViewModel"/> class.</summary>
    /// <param name="s">Current UI session.</param>
    public CaseViewModel(Session s) {
        this.session = s;
        this.SaveInfoCommand = new RelayCommand(this.SaveInfo);
        // Report is enabled only once a scan result exists, and Refresh re-evaluates this
        // condition.
        this.ReportCommand = new RelayCommand(this.WriteReport, () => this.session.Result != null);
        this.OpenFolderCommand = new RelayCommand(this.OpenFolder);
        // Loads the initial values so the form starts filled from an existing case or from
        // settings.
        this.Refresh();
    }

    /// <summary>Gets the save info command.</summary>
    public RelayCommand SaveInfoCommand { get; }

    /// <summary>Gets the report command.</summary>
    public RelayCommand ReportCommand { get; }

    /// <summary>Gets the open folder command.</summary>
    public RelayCommand OpenFolderCommand { get; }

    /// <summary>Gets the log.</summary>
    public ObservableCollection<string> Log { get; } = new();

    /// <summary>Gets or sets the customer name.</summary>
    public string CustomerName {
        get => this.customerName;
        // The setter raises no change notice; the view picks up new values when Refresh raises
        // them all together.
        set => this.customerName = value;
    }

    /// <summary>Gets or sets the phone number.</summary>
    public string PhoneNumber {
        get => this.phoneNumber;
        set => this.phoneNumber = value;
    }

    /// <summary>Gets or sets the technician.</summary>
    public string Technician {
        get => this.technician;
        set => this.technician = value;
    }

    /// <summary>Gets or sets the notes.</summary>
    public string Notes {
        get => this.notes;
        set => this.notes = value;
    }

    /// <summary>Gets the case text.</summary>
    public string CaseText => this.session.Result == null ? ia.lk.CK() : ia.lk.CJ() + this.session.Source?.Title + ia.lk.Cj();

    /// <summary>Refreshes the liveness of the commands.</summary>
    public void Refresh() {
        CaseFolder? folder = this.session.Case;
        if (folder != null) {
            this.CustomerName = folder.Info.CustomerName;
            this.PhoneNumber = folder.Info.PhoneNumber;
            this.Technician = folder.Info.Technician;
            this.Notes = folder.Info.Notes;
            this.Log.Clear();
            // Entries are reversed so the newest one appears first in the list.
            foreach (EvidenceEntry entry in Enumerable.Reverse(folder.Log.Entries)) {
                // The level name is padded to at least seven characters so the categories line up;
                // PadRight never cuts a longer name.
                this.Log.Add(entry.TimeUtc.ToLocalTime().ToString(ia.lk.Ck()) + ia.lk.be() + entry.Level.ToString().PadRight(7) + ia.lk.be() + entry.Category + ia.lk.C() + entry.Message);
            }
        } else {
            // Without a case, only the technician is preset, from settings; the other fields and
            // the log keep what they already held.
            this.Technician = this.session.Settings.Technician;
        }

        // Raised here for every field because the setters raise none.
        this.OnPropertyChanged(nameof(this.CustomerName));
        this.OnPropertyChanged(nameof(this.PhoneNumber));
        this.OnPropertyChanged(nameof(this.Technician));
        this.OnPropertyChanged(nameof(this.Notes));
        this.OnPropertyChanged(nameof(this.CaseText));
        // Re-checks whether a scan result exists so the report button enables or disables.
        this.ReportCommand.Refresh();
    }

    private void SaveInfo() {
        CaseFolder folder = this.session.EnsureCase();
        folder.Info.CustomerName = this.CustomerName.Trim();
        folder.Info.PhoneNumber = this.PhoneNumber.Trim();
        folder.Info.Technician = this.Technician.Trim();
        // Notes are stored untrimmed, unlike the three single-line fields.
        folder.Info.Notes = this.Notes;
        // Remembered in settings so that Refresh can preset this technician when the session has
        // no case.
        this.session.Settings.Technician = folder.Info.Technician;
        folder.Save();
        folder.Log.Info(ia.lk.Cn(), ia.lk.CO());
        // Reloads from the folder so the fields show the trimmed values and the log shows the new
        // entry.
        this.Refresh();
    }

    private void WriteReport() {
        ScanResult? result = this.session.Result;
        // Re-checked here because the command can be run without going through its can-execute
        // test.
        if (result == null) {
            return;
        }

        CaseFolder folder = this.session.EnsureCase();
        // Only name and phone are written before the report; technician and notes reach the folder
        // only through SaveInfo.
        folder.Info.CustomerName = this.CustomerName.Trim();
        folder.Info.PhoneNumber = this.PhoneNumber.Trim();
        folder.Save();
        // The file name joins fixed parts with the current local time and is placed inside the
        // case folder's Reports path.
        var path = Path.Combine(folder.Reports, ia.lk.Co() + DateTime.Now.ToString(ia.lk.bI()) + ia.lk.CP());
        RecoveryReport.Write(path, folder, result, this.session.Source?.Title ?? ia.lk.a(), this.session.LastSave, this.session.License.Status);
        folder.Log.Info(ia.lk.Cn(), ia.lk.Cp() + path);
        // Opens the written report through the UI service, after which Refresh shows the new log
        // entry.
        this.session.Ui.OpenPath(path);
        this.Refresh();
    }

    private void OpenFolder() {
        // Does nothing when there is no case; unlike saving, opening never creates one.
        if (this.session.Case != null) {
            this.session.Ui.OpenPath(this.session.Case.Root);
        }
    }
}
