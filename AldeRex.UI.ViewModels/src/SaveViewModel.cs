/*
 * Copies the session's selected recovered and carved files into a destination folder chosen by the
 * user. FileSaver.CheckDestination validates the destination against the scan source and a list of
 * logical drives. That list is cached and listed again at the start of each save. SaveAsync runs
 * FileSaver.Save on a worker thread and feeds status text and a progress fraction back through
 * Progress objects. It then records the outcome in the session, the case log and the status line.
 * The Busy flag gates the save and cancel commands, and Cancel trips a token source that exists
 * only while a save runs.
 */
using AldeRex.Core;
using AldeRex.Disk;
using AldeRex.FileSystems;
using AldeRex.Licensing;
using AldeRex.Recovery;

namespace AldeRex.UI.ViewModels;

/// <summary>Save recovered files to a destination.</summary>
public sealed class SaveViewModel : ObservableObject, IRefreshable {
    private readonly Session session;
    /// <summary>
    /// Non-null only while a save runs: set in SaveAsync and cleared in its finally block.
    /// </summary>
    private CancellationTokenSource? cancelSource;
    /// <summary>
    /// Cached drive list, where null means not yet listed; SaveAsync resets it before each save.
    /// </summary>
    private List<LogicalDriveInfo>? destinationDrives;
    private string destination = ia.lk.a();
    private bool isBusy;
    private double fraction;
    private string status = ia.lk.a();

    /// <summary>Initializes a new instance of the <see cref="SaveViewModel"/> class.</summary>
    /// <param name="s">Current UI session.</param>
    public SaveViewModel(Session s) {
        this.session = s;
        this.BrowseCommand = new RelayCommand(this.Browse);
        this.SaveCommand = new AsyncRelayCommand(this.SaveAsync, this.CanSave);
        this.CancelCommand = new RelayCommand(this.Cancel, () => this.Busy);
        this.OpenCommand = new RelayCommand(this.OpenLast, () => this.session.LastSaveFolder != null);
        // Starts from the last destination stored in settings.
        this.destination = this.session.Settings.LastDestination ?? ia.lk.a();
    }

    /// <summary>Gets the browse command.</summary>
    public RelayCommand BrowseCommand { get; }

    /// <summary>Gets the save command.</summary>
    public AsyncRelayCommand SaveCommand { get; }

    /// <summary>Gets the cancel command.</summary>
    public RelayCommand CancelCommand { get; }

    /// <summary>Gets the open-folder command.</summary>
    public RelayCommand OpenCommand { get; }

    /// <summary>Gets or sets the destination.</summary>
    public string Destination {
        get => this.destination;
        set {
            _ = this.Set(ref this.destination, value);
            // The problem text depends on the destination, so the view is told to read it again.
            this.OnPropertyChanged(nameof(this.DestinationProblem));
        }
    }

    /// <summary>Gets the destination problem.</summary>
    public string? DestinationProblem {
        // A blank destination gives no problem text, because SaveAsync reports that case
        // separately. Otherwise the check receives the source disk number and image path, either
        // of which may be null, plus the cached drives.
        get => string.IsNullOrWhiteSpace(this.Destination) ? null : FileSaver.CheckDestination(
            this.Destination,
            this.session.Source?.DiskNumber,
            this.session.Source?.ImagePath,
            this.DestinationDrives());
    }

    /// <summary>Gets a value indicating whether a save is running.</summary>
    public bool Busy {
        get => this.isBusy;
        private set {
            _ = this.Set(ref this.isBusy, value);
            // Both save and cancel availability depend on Busy.
            this.SaveCommand.Refresh();
            this.CancelCommand.Refresh();
        }
    }

    /// <summary>Gets or sets the progress fraction.</summary>
    public double Fraction {
        get => this.fraction;
        set => _ = this.Set(ref this.fraction, value);
    }

    /// <summary>Gets or sets the status text.</summary>
    public string Status {
        get => this.status;
        set => _ = this.Set(ref this.status, value);
    }

    /// <summary>Gets the selection text.</summary>
    public string SelectionText => this.session.Selection.Count != 0
        ? this.session.Selection.Count.ToString(ia.lk.BU()) + ia.lk.CG() + (this.session.Selection.Bytes / 1e6).ToString(ia.lk.Cg()) + ia.lk.CH()
        : ia.lk.Ch();

    /// <summary>
    /// Lists the drives only on first use; later calls reuse the list until SaveAsync clears it.
    /// </summary>
    private List<LogicalDriveInfo> DestinationDrives() => this.destinationDrives ??= this.ListDestinationDrives();

    private List<LogicalDriveInfo> ListDestinationDrives() {
        try {
            // Only the logical drive list, the second tuple item, is used.
            return Disks.List().Item2;
        } catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) {
            // A failed listing yields an empty list, so the destination check still runs without
            // drive data instead of throwing.
            return [];
        }
    }

    /// <summary>Refreshes the liveness of the commands.</summary>
    public void Refresh() {
        // The selection can change elsewhere, so its summary and the destination check are read
        // again.
        this.OnPropertyChanged(nameof(this.SelectionText));
        this.OnPropertyChanged(nameof(this.DestinationProblem));
        this.SaveCommand.Refresh();
        this.OpenCommand.Refresh();
    }

    private async Task SaveAsync() {
        if (!this.session.License.Allows(Feature.Save)) {
            this.session.Ui.Inform(ia.lk.fU(), LicenseManager.Explain(Feature.Save));
            return;
        }

        if (string.IsNullOrWhiteSpace(this.Destination)) {
            this.session.Ui.Inform(ia.lk.fU(), ia.lk.hy());
            return;
        }

        // Forces a fresh drive listing for the destination check that follows.
        this.destinationDrives = null;
        var problem = this.DestinationProblem;
        if (problem != null) {
            this.session.Ui.Error(ia.lk.fU(), problem);
            return;
        }

        RecoverySource? source = this.session.Source;
        Selection selection = this.session.Selection;
        CaseFolder folder = this.session.EnsureCase();
        // Each save goes into a new subfolder under the destination, named from the product name
        // and the current local time.
        var folderPath = Path.Combine(this.Destination, Branding.ProductName + ia.lk.aY() + DateTime.Now.ToString(ia.lk.hZ()));
        // Stored before the save starts, so it persists even if the save is cancelled or throws.
        this.session.Settings.LastDestination = this.Destination;

        this.Busy = true;
        this.cancelSource = new CancellationTokenSource();
        // The Progress objects are built here on the calling thread, so their callbacks run in
        // that thread's synchronization context while the copying runs on the thread pool.
        var statusProgress = new Progress<string>(s => this.Status = s);
        var fractionProgress = new Progress<double>(f => this.Fraction = f);
        try {
            CancellationToken token = this.cancelSource.Token;
            // Each carved item is paired with the source's block lazily, as FileSaver enumerates
            // the sequence.
            SaveReport result = await Task.Run(() => FileSaver.Save(
                selection.Files,
                selection.Carved.Select(c => (source!.Block, c)),
                folderPath,
                statusProgress,
                fractionProgress,
                token));
            this.session.LastSave = result;
            this.session.LastSaveFolder = folderPath;
            // Partial and failed counts are appended only when they are above zero. Bytes are
            // shown in millions, so 2,500,000 bytes becomes 2.5 before formatting.
            this.Status = ia.lk.hz() + result.Saved.ToString(ia.lk.BU()) + ia.lk.IA() + (result.Bytes / 1e6).ToString(ia.lk.Cg()) + ia.lk.Ia() + folderPath + ia.lk.Cj()
                          + (result.Partial > 0 ? ia.lk.aY() + result.Partial + ia.lk.IB() : ia.lk.a())
                          + (result.Failed > 0 ? ia.lk.aY() + result.Failed + ia.lk.Ib() : ia.lk.a());
            folder.Log.Info(ia.lk.fU(), this.Status);
            this.session.Note(this.Status);
            this.OpenCommand.Refresh();
            this.session.Ui.OpenPath(folderPath);
        } catch (OperationCanceledException) {
            // Cancellation only updates the status; other exceptions pass up to the caller, and
            // the finally block still runs.
            this.Status = ia.lk.IC();
        } finally {
            // Runs on every exit path, so the commands re-enable and Cancel becomes a no-op.
            this.Busy = false;
            this.cancelSource = null;
        }
    }

    /// <summary>
    /// Needs at least one selected item and no save in progress.
    /// </summary>
    private bool CanSave() => this.session.Selection.Count > 0 && !this.Busy;

    private void Browse() {
        var folder = this.session.Ui.PickFolder(ia.lk.Ci(), this.Destination);
        // A null result means the picker was dismissed, and the current destination is kept.
        if (folder != null) {
            this.Destination = folder;
        }
    }

    /// <summary>
    /// No-op when no save is running.
    /// </summary>
    private void Cancel() => this.cancelSource?.Cancel();

    private void OpenLast() {
        if (this.session.LastSaveFolder != null) {
            this.session.Ui.OpenPath(this.session.LastSaveFolder);
        }
    }
}
