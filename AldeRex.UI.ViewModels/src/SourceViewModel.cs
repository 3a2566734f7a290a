/*
 * Lists the physical disks and logical drives that are attached, shows the partitions of the
 * selected disk, and turns a disk, drive or image file into the session's RecoverySource. The disk
 * listing is done on a worker thread, and the collections are then filled on the UI thread.
 * Choosing a disk reloads its partitions, which needs administrator rights. Each Use path opens
 * the block source, stores it on the session and moves to data recovery. Open failures are
 * reported through the UI service instead.
 */
namespace AldeRex.UI.ViewModels;

using System.Collections.ObjectModel;
using AldeRex.Disk;

/// <summary>Choosing what to work on: disks, drives, partitions, images.</summary>
public sealed class SourceViewModel : ObservableObject, IRefreshable {
    private readonly Session _session;
    private readonly ShellViewModel _shell;
    private readonly ObservableCollection<PhysicalDiskInfo> _disks = new();
    private readonly ObservableCollection<LogicalDriveInfo> _drives = new();
    private readonly ObservableCollection<PartitionInfo> _partitions = new();
    private string _status = AppText.Empty;

    public ObservableCollection<PhysicalDiskInfo> Disks => _disks;
    public ObservableCollection<LogicalDriveInfo> Drives => _drives;
    public ObservableCollection<PartitionInfo> Partitions => _partitions;
    public bool IsAdmin => Session.IsAdministrator;

    public string Status {
        get => _status;
        set => Set(ref _status, value);
    }

    private PhysicalDiskInfo? _selectedDisk;
    /// <summary>
    /// Setting a disk also re-evaluates UseDiskCommand and rebuilds the partition list for that
    /// disk.
    /// </summary>
    public PhysicalDiskInfo? SelectedDisk {
        get => _selectedDisk;
        set {
            Set(ref _selectedDisk, value);
            UseDiskCommand.Refresh();
            LoadPartitions();
        }
    }

    private LogicalDriveInfo? _selectedDrive;
    public LogicalDriveInfo? SelectedDrive {
        get => _selectedDrive;
        set {
            Set(ref _selectedDrive, value);
            UseDriveCommand.Refresh();
        }
    }

    public SourceViewModel(Session s, ShellViewModel shell) {
        _session = s;
        _shell = shell;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        UseDiskCommand = new RelayCommand(UseSelectedDisk, () => SelectedDisk != null);
        UseDriveCommand = new RelayCommand(UseSelectedDrive, () => SelectedDrive != null);
        UseImageCommand = new RelayCommand(PickImage);
        AdminCommand = new RelayCommand(() => _session.Ui.RestartAsAdministrator());
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand UseDiskCommand { get; }
    public RelayCommand UseDriveCommand { get; }
    public RelayCommand UseImageCommand { get; }
    public RelayCommand AdminCommand { get; }

    /// <summary>
    /// The listing is loaded only on the first visit; it is skipped when disks are already listed
    /// or a load is still running.
    /// </summary>
    public void Refresh() {
        // Lazy: refresh only when we have nothing yet.
        if (_disks.Count == 0 && !RefreshCommand.IsRunning) {
            _ = RefreshAsync();
        }
    }

    private async Task RefreshAsync() {
        Status = "Working out what is connected…";
        try {
            // Listing storage blocks, so do it off the UI thread and apply the results here.
            (List<PhysicalDiskInfo> disks, List<LogicalDriveInfo> drives) =
                await Task.Run(AldeRex.Disk.Disks.List).ConfigureAwait(true);

            _disks.Clear(); foreach (PhysicalDiskInfo d in disks) _disks.Add(d);
            _drives.Clear(); foreach (LogicalDriveInfo d in drives) _drives.Add(d);
            Status = $"{disks.Count} disks and {drives.Count} drives found." + (IsAdmin ? AppText.Empty : " Run as administrator to open disks directly.");
            // A disk is picked automatically only when none is selected. The first non-system USB,
            // SD or MMC disk is preferred, then any non-system disk. When every disk is a system
            // disk, none is picked.
            if (SelectedDisk == null) {
                SelectedDisk = _disks.FirstOrDefault(d => !d.IsSystem &&
                    (d.Bus is "USB" or "SD" or "MMC")) ?? _disks.FirstOrDefault(d => !d.IsSystem);
            }
        } catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or System.Text.Json.JsonException) {
            Status = "Could not list storage: " + ex.Message;
        }
    }

    private void LoadPartitions() {
        // The list is cleared first so it never shows a previous disk's partitions, even when the
        // new disk cannot be read.
        Partitions.Clear();
        PhysicalDiskInfo? disk = SelectedDisk;
        // Reading the partition table opens the raw disk, so it is skipped without administrator
        // rights.
        if (disk == null || !IsAdmin) {
            return;
        }
        try {
            using IBlockSource src = AldeRex.Disk.Disks.OpenDisk(disk);
            foreach (PartitionInfo p in PartitionTable.Read(src)) {
                Partitions.Add(p);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Shared by all three sources. The session's source is replaced, and the app navigates, only
    /// when open() succeeds. Listed open failures become an error dialog.
    /// </summary>
    private void Use(Func<RecoverySource> open) {
        try {
            _session.Source = open();
            _session.Note("Working on " + _session.Source.Title);
            _shell.Navigate(ModuleNav.DataRecovery);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException) {
            _session.Ui.Error("Could not open that", ex.Message);
        }
    }

    private void UseSelectedDisk() {
        // The command's can-execute check means a disk is selected whenever this runs.
        PhysicalDiskInfo disk = SelectedDisk!;
        // Opening the system disk needs an explicit confirmation; declining leaves the current
        // source unchanged.
        if (disk.IsSystem && !_session.Ui.Confirm("System drive", AppText.SystemDiskWarning)) {
            return;
        }
        Use(() => new RecoverySource {
            Block = AldeRex.Disk.Disks.OpenDisk(disk),
            Kind = SourceKind.Disk,
            Title = disk.Display,
            DiskNumber = disk.Number,
            Model = disk.Model,
            Serial = disk.Serial,
        });
    }

    private void UseSelectedDrive() {
        LogicalDriveInfo drive = SelectedDrive!;
        Use(() => new RecoverySource {
            Block = AldeRex.Disk.Disks.OpenDrive(drive),
            Kind = SourceKind.Drive,
            Title = drive.Display,
            DiskNumber = drive.DiskNumber,
        });
    }

    private void PickImage() {
        string? path = _session.Ui.PickFile("Choose a disk image", DiskImage.Filter);
        if (path == null) {
            return;
        }
        // The image's folder is remembered before it is opened, so it is stored even when opening
        // fails.
        _session.Settings.LastImageFolder = Path.GetDirectoryName(path);
        Use(() => new RecoverySource {
            Block = DiskImage.Open(path),
            Kind = SourceKind.Image,
            Title = Path.GetFileName(path),
            ImagePath = path,
        });
    }
}
