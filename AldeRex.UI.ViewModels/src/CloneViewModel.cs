/*
 * Drives the clone screen: the user picks a disk or image file as the source and a folder plus
 * file name, or a second disk, as the destination, and the copy runs on pool threads. Every source
 * or destination setter calls NotifyState, which clears any stored status so Status falls back to
 * Why(), the ordered readiness check. StartAsync repeats that check, opens the source, works out
 * the licence cap, and refuses too-small or unconfirmed destinations before doing anything. It
 * then runs Cloner.Run and, optionally, Cloner.Verify. Progress ticks flow through Display until
 * the run's own result is written; the last step saves a text report.
 */
using System.Collections.ObjectModel;
using System.Text;
using AldeRex.Core;
using AldeRex.Core.Safety;
using AldeRex.Disk;
using AldeRex.Imaging;
using AldeRex.Recovery;

namespace AldeRex.UI.ViewModels;

/// <summary>Copy a disk or an image file to an image file or onto another disk, optionally verified.</summary>
public sealed class CloneViewModel : ObservableObject, IRefreshable
{
    /// <summary>How much of a source an unlicensed clone copies.</summary>
    public const long TrialLimit = 2L * 1024 * 1024 * 1024;
    /// <summary>The rescue map squeezed to a line: a device can be a terabyte wide, a line of text cannot.</summary>
    public const int MapCells = 600;

    /// <summary>
    /// Supplies the UI service, settings, licence and case log used throughout.
    /// </summary>
    private readonly Session _session;
    /// <summary>
    /// Logical drives from the last listing; they map a file's drive letter to its disk number and
    /// are passed to the destination check.
    /// </summary>
    private readonly List<LogicalDriveInfo> _drives = new();
    /// <summary>
    /// Present only while a run is going; Stop cancels through it, and the run's final step sets it
    /// back to null.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Every physical disk that was listed; TargetDisks is the filtered subset that RebuildTargets
    /// offers as destinations.
    /// </summary>
    public ObservableCollection<PhysicalDiskInfo> Disks { get; } = new();
    public ObservableCollection<PhysicalDiskInfo> TargetDisks { get; } = new();
    public ObservableCollection<string> Log { get; } = new();

    /// <summary>
    /// The first entry (raw) is the one the constructor selects.
    /// </summary>
    public IReadOnlyList<Choice<ImageFormat>> Formats { get; } = new[]
    {
        new Choice<ImageFormat>(ImageFormat.Raw, Strings.Clone_FormatRaw),
        new Choice<ImageFormat>(ImageFormat.Compressed, Strings.Clone_FormatCompressed),
    };

    /// <summary>
    /// Extra attempts for each bad block, offered as a fixed list that binds to Retries.
    /// </summary>
    public IReadOnlyList<int> RetryChoices { get; } = new[] { 0, 1, 2, 3, 5 };

    // ---------- commands ----------

    public RelayCommand PickSourceFileCommand { get; }
    public RelayCommand PickFolderCommand { get; }
    public RelayCommand RefreshDisksCommand { get; }
    public AsyncRelayCommand StartCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand OpenReportCommand { get; }

    /// <summary>
    /// The commands' can-execute checks read Busy and ReportPath, and their setters call Refresh on
    /// the commands so the buttons update.
    /// </summary>
    public CloneViewModel(Session s)
    {
        _session = s;
        PickSourceFileCommand = new RelayCommand(PickSource);
        PickFolderCommand = new RelayCommand(PickFolder);
        // Clearing the list first is what makes Refresh list the disks again, since Refresh
        // returns early once Disks has entries.
        RefreshDisksCommand = new RelayCommand(() => { Disks.Clear(); Refresh(); });
        StartCommand = new AsyncRelayCommand(StartAsync, () => !Busy);
        StopCommand = new RelayCommand(Stop, () => Busy);
        OpenReportCommand = new RelayCommand(OpenReport, () => ReportPath != null);

        // Starts the map as 600 dashes, so the bound line has its full width before any tick
        // arrives.
        Cells = Enumerable.Repeat(Strings.Common_Dash, MapCells).ToArray();
        _format = Formats[0];              // raw — the forensic default
    }

    public void Refresh()
    {
        // Lists the disks only once; repeat calls keep the current list until RefreshDisksCommand
        // empties it.
        if (Disks.Count > 0) return;
        try
        {
            var (physical, logical) = AldeRex.Disk.Disks.List();
            _drives.Clear(); _drives.AddRange(logical);
            foreach (var p in physical) Disks.Add(p);
            // Rebuilt here because the target list is derived from Disks, which has just been
            // filled.
            RebuildTargets();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or System.Text.Json.JsonException)
        {
            // Only the listed exception types land here. Their message replaces the computed
            // status until the next NotifyState.
            Status = Strings.Ui_DiskListFailed + ex.Message;
        }
    }

    // ---------- source and destination ----------

    private bool _sourceIsFile;
    /// <summary>The disk source radio; keeps the hidden file binding in sync.</summary>
    public bool SourceIsDisk { get => !_sourceIsFile; set { if (value) { _sourceIsFile = false; NotifyState(); } } }
    /// <summary>The file source radio; keeps the hidden disk binding in sync.</summary>
    public bool SourceIsFile { get => _sourceIsFile; set { if (value) { _sourceIsFile = true; NotifyState(); } } }

    private PhysicalDiskInfo? _sourceDisk;
    /// <summary>The device to clone <i>from</i>; choosing one picks its default image name.</summary>
    public PhysicalDiskInfo? SourceDisk
    {
        get => _sourceDisk;
        // The target list is rebuilt so the newly chosen source is dropped from it. An already
        // chosen DestinationDisk is left as it is, and Why reports the clash.
        set { Set(ref _sourceDisk, value); RebuildTargets(); NotifyState(); }
    }

    private string? _sourceFile;
    /// <summary>The image to clone from; choosing one switches the source to a file.</summary>
    public string? SourceFile
    {
        get => _sourceFile;
        // The source flag is set directly, so picking a file also moves the radio to file.
        set { Set(ref _sourceFile, value); _sourceIsFile = true; RebuildTargets(); NotifyState(); }
    }

    private bool _destIsDisk;
    /// <summary>The file destination radio.</summary>
    public bool DestIsFile { get => !_destIsDisk; set { if (value) { _destIsDisk = false; NotifyState(); } } }
    /// <summary>The disk destination radio.</summary>
    public bool DestIsDisk { get => _destIsDisk; set { if (value) { _destIsDisk = true; NotifyState(); } } }

    private string? _destinationFolder;
    /// <summary>Where a file destination goes; its free space is what the capacity check counts.</summary>
    public string? DestinationFolder { get => _destinationFolder; set { Set(ref _destinationFolder, value); NotifyState(); } }

    private string _fileName = "";
    /// <summary>The file's name, without the format's extension — that one is added for the reader.</summary>
    public string FileName { get => _fileName; set { Set(ref _fileName, value); NotifyState(); } }

    private Choice<ImageFormat> _format = null!;
    /// <summary>Raw or the AldeRex format for a file destination; ignored when the destination is a disk.</summary>
    public Choice<ImageFormat> Format { get => _format; set { if (value != null) { Set(ref _format, value); NotifyState(); } } }

    private PhysicalDiskInfo? _destinationDisk;
    /// <summary>The disk to clone onto — never the boot drive or the source disk.</summary>
    public PhysicalDiskInfo? DestinationDisk { get => _destinationDisk; set { Set(ref _destinationDisk, value); NotifyState(); } }

    private bool _verifyAfter = true;
    /// <summary>Compare the copy with the source once the clone has completed.</summary>
    public bool VerifyAfter { get => _verifyAfter; set => Set(ref _verifyAfter, value); }

    private int _retries = 2;
    /// <summary>How many more times each bad block is attempted.</summary>
    public int Retries { get => _retries; set => Set(ref _retries, value); }

    private bool _resumeIfPossible = true;
    /// <summary>Carry on an interrupted clone from its rescue map.</summary>
    public bool ResumeIfPossible { get => _resumeIfPossible; set => Set(ref _resumeIfPossible, value); }

    /// <summary>
    /// Targets exclude system disks and whichever disk holds the source, whether that is the source
    /// disk itself or the disk under a file source's drive letter.
    /// </summary>
    private void RebuildTargets()
    {
        int? busy = CurrentSourceDiskNumber();
        TargetDisks.Clear();
        foreach (var p in Disks.Where(p => !p.IsSystem && p.Number != busy))
            TargetDisks.Add(p);

        // A pre-filled name beats an empty field; one the user typed is never overwritten.
        if (string.IsNullOrEmpty(_fileName))
            _fileName = SourceDisk == null ? "" : $"disk{SourceDisk.Number}_{Sanitize(SourceDisk.Model)}_{DateTime.Now:yyyyMMdd}";
        // _fileName is written without Set, so the change is raised by hand; it is raised even
        // when the name did not change.
        OnPropertyChanged(nameof(FileName));
    }

    /// <summary>
    /// Replaces each invalid file name character with an underscore and keeps the length, so a
    /// model such as "A/B" becomes "A_B".
    /// </summary>
    private static string Sanitize(string s)
        => new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>
    /// Returns null when the source is unknown, or when a file path has no drive letter, as with a
    /// UNC path, so that no disk is excluded.
    /// </summary>
    private int? CurrentSourceDiskNumber()
    {
        if (!_sourceIsFile) return SourceDisk?.Number;
        if (SourceFile == null) return null;
        // An image's disk is the one holding its drive letter.
        if (SourceFile.Length > 1 && SourceFile[1] == ':')
            return _drives.FirstOrDefault(d => char.ToUpperInvariant(d.Letter) == char.ToUpperInvariant(SourceFile[0]))?.DiskNumber;
        // A path whose letter matches no listed drive also ends here via FirstOrDefault and gives
        // null.
        return null;
    }

    // ---------- state ----------

    private string? _status;
    public string Status
    {
        // A status that was set explicitly wins; otherwise the text is recomputed from the current
        // choices each time it is read.
        get => _status ?? Why();
        set { Set(ref _status, value); }
    }

    private void NotifyState()
    {
        // Dropping the stored status lets any change of choice replace an old error or result text
        // with the live readiness text.
        _status = null;
        OnPropertyChanged(nameof(SourceIsDisk));
        OnPropertyChanged(nameof(SourceIsFile));
        OnPropertyChanged(nameof(DestIsFile));
        OnPropertyChanged(nameof(DestIsDisk));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Summary));
    }

    public string Summary
    {
        get
        {
            // For example, a source file "C:\x\a.raw" shows as "a.raw", and a file destination
            // shows FileName with the chosen format's extension added.
            string from = _sourceIsFile ? (_sourceFile != null ? Path.GetFileName(_sourceFile) : Strings.Clone_NoSource)
                                        : (SourceDisk?.Display ?? Strings.Clone_NoSource);
            string to = !_destIsDisk ? (string.IsNullOrWhiteSpace(FileName) ? Strings.Clone_NoDest : FileName + Extension())
                                     : (DestinationDisk?.Display ?? Strings.Clone_NoDest);
            return Strings.Clone_Summary(from, to);
        }
    }

    /// <summary>
    /// Only Compressed gets the AldeRex extension; raw and a null format both get the raw one.
    /// </summary>
    private string Extension()
        => _format?.Value == ImageFormat.Compressed ? DiskImage.Extension : DiskImage.RawExtension;

    // ---------- running ----------

    private string Why()
    {
        // Checks run in order and the first failure wins. StartAsync treats the exact Ui_Ready
        // string as permission to start.
        if (!_sourceIsFile && SourceDisk == null) return Strings.Clone_Why_NoSource;
        if (_sourceIsFile && (SourceFile == null || !File.Exists(SourceFile))) return Strings.Clone_Why_SourceGone;
        if (_destIsDisk)
        {
            if (DestinationDisk == null) return Strings.Clone_Why_NoDest;
            if (DestinationDisk.IsSystem) return Strings.Clone_Why_DestSystem;
            // Compared against the live source disk number, so an image that sits on the
            // destination disk is refused as well.
            if (DestinationDisk.Number == CurrentSourceDiskNumber()) return Strings.Clone_Why_DestIsSource;
        }
        else
        {
            if (DestinationFolder == null) return Strings.Clone_Why_NoDestFolder;
            if (string.IsNullOrWhiteSpace(FileName)) return Strings.Clone_Why_NoFileName;
        }
        return Strings.Ui_Ready;
    }

    private bool _busy;
    public bool Busy
    {
        get => _busy;
        // Refreshes both commands, so Start is disabled and Stop enabled for the whole run, and
        // the reverse afterwards.
        private set { Set(ref _busy, value); StartCommand.Refresh(); StopCommand.Refresh(); }
    }

    private double _fraction;
    public double Fraction
    {
        get => _fraction;
        private set => Set(ref _fraction, value);
    }

    private string _pass = "";
    public string PassText
    {
        get => _pass;
        private set => Set(ref _pass, value);
    }

    private string _stats = "";
    public string StatsText
    {
        get => _stats;
        private set => Set(ref _stats, value);
    }

    private string[] _cells = null!;
    public string[] Cells
    {
        get => _cells;
        private set => Set(ref _cells, value);
    }

    private string? _reportPath;
    public string? ReportPath
    {
        get => _reportPath;
        private set { Set(ref _reportPath, value); OpenReportCommand.Refresh(); }
    }

    private string _result = "";
    public string ResultText
    {
        get => _result;
        private set => Set(ref _result, value);
    }

    private string _tone = Strings.UiTone_Info;
    public string ResultTone
    {
        get => _tone;
        private set => Set(ref _tone, value);
    }

    /// <summary>Set once the run's own result is on the screen; progress ticks that arrive later are dropped.</summary>
    private bool _finished;

    /// <summary>Put a progress tick onto the screen, unless the run's result is already there.</summary>
    private void Display(CloneProgress p)
    {
        // Progress<T> delivers ticks asynchronously, so one can arrive after the final figures are
        // written; this flag drops it.
        if (_finished) return;
        PassText = p.Pass;
        // For example, 1 GB finished of 4 GB gives 0.25. A zero size shows 0 rather than dividing
        // by zero.
        Fraction = p.Size > 0 ? (double)p.Finished / p.Size : 0;
        string speed = Strings.Clone_Speed(PhysicalDiskInfo.SizeText(p.Finished), PhysicalDiskInfo.SizeText(p.Size),
                                          Fraction, p.BytesPerSecond / 1e6);
        string rest = p.Remaining is { } r ? Strings.Clone_Remaining(r) : "";
        StatsText = speed + rest + (p.Bad > 0 ? Strings.Common_Comma + PhysicalDiskInfo.SizeText(p.Bad) + Strings.Clone_Tail_BadSuffix : Strings.Clone_Tail_None);
        // Only ticks that carry a map redraw the cells; any area other than done, bad or skipped
        // shows as a dash.
        if (p.Cells != null) Cells = p.Cells.Select(a => a switch { Area.Done => Strings.Clone_CellDone, Area.Bad => Strings.Clone_CellBad, Area.Skipped => Strings.Clone_CellSkipped, _ => Strings.Common_Dash }).ToArray();
    }

    /// <summary>One line to the interface and the case log — from any thread.</summary>
    private void ProcessLog(string line)
    {
        // The collection change is marshalled to the UI thread, while the case log entry is
        // written on the calling thread.
        _session.Ui.OnUi(() => Log.Add($"{DateTime.Now:HH:mm:ss}  {line}"));
        _session.EnsureCase().Log.Info(Strings.Clone_LogSource, line);
    }

    /// <summary>Tests and other callers that need no confirmation; the real person has to press the button.</summary>
    public bool AssumeConfirmed { get; set; }

    private async Task StartAsync()
    {
        string why = Why();
        // Repeats the readiness check so that a run started without the button still meets every
        // rule.
        if (why != Strings.Ui_Ready) { _session.Ui.Inform(Strings.Ui_ReadyTitle, why); return; }

        // Everything that can refuse happens before the run starts.
        IBlockSource source;
        string sourceId, sourceLabel;
        try
        {
            if (_sourceIsFile)
            {
                // A file source is identified by its full path, and a disk by path, serial and
                // size together. This identity is the one given to the cloner and used to load the
                // rescue map.
                source = DiskImage.Open(SourceFile!);
                sourceId = Path.GetFullPath(SourceFile!);
                sourceLabel = SourceFile!;
            }
            else
            {
                source = AldeRex.Disk.Disks.OpenDisk(SourceDisk!);
                sourceId = $"{SourceDisk!.Path}|{SourceDisk.Serial}|{SourceDisk.Size}";
                sourceLabel = SourceDisk.Display;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            // Only the listed exceptions are caught; nothing is running yet, so returning here
            // leaves no state behind.
            _session.Ui.Error(Strings.Common_DiskCouldNotBeRead, ex.Message);
            return;
        }

        // Without a licence a clone stops at TrialLimit; a smaller source goes through whole.
        bool licensed = _session.License.Allows(AldeRex.Licensing.Feature.Clone) || source.Length <= TrialLimit;
        long end = licensed ? source.Length : Math.Min(source.Length, TrialLimit);

        string? destFile = null;
        string mapPath;
        if (_destIsDisk)
        {
            PhysicalDiskInfo disk = _destinationDisk!;
            // The disk must hold everything that will be copied, which is the capped length when
            // there is no licence.
            if (disk.Size < end)
            {
                ((IDisposable)source).Dispose();
                _session.Ui.Error(Strings.Clone_DestToSmallTitle,
                    Strings.Clone_DestToSmallBody(disk.Number, PhysicalDiskInfo.SizeText(disk.Size), PhysicalDiskInfo.SizeText(end)));
                return;
            }
            if (!AssumeConfirmed)
            {
                // A refusal disposes the already opened source before returning, like every other
                // early exit below.
                if (!_session.Ui.Confirm(Strings.Clone_ConfirmDiskTitle, Strings.Clone_ConfirmDiskBody(disk.Display, sourceLabel))) { ((IDisposable)source).Dispose(); return; }
            }

            // A disk destination's map is stored beside the cases root, in its parent folder, or
            // in the root itself when it has no parent, and is named after the disk number and
            // serial.
            string mapDir = Path.GetDirectoryName(_session.Settings.CasesRoot)
                ?? _session.Settings.CasesRoot;
            mapPath = Path.Combine(mapDir, $"disk{disk.Number}_{Sanitize(disk.Serial)}{ImageMapStore.Extension}");
        }
        else
        {
            string fileName = _fileName.Trim() + Extension();
            destFile = Path.Combine(_destinationFolder!, fileName);

            // Both checks exist so a long run does not go first and fail after.
            string? problem = FileSaver.CheckDestination(_destinationFolder!, _sourceIsFile ? null : _sourceDisk?.Number, _sourceIsFile ? SourceFile : null, _drives);
            if (problem != null) { ((IDisposable)source).Dispose(); _session.Ui.Error(Strings.Clone_DestToSmallTitle, problem); return; }
            try
            {
                long room = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_destinationFolder!))!).AvailableFreeSpace;
                long already = File.Exists(destFile) ? new FileInfo(destFile).Length : 0;
                // Space already used by an existing file of the same name counts as available. For
                // example, with end at 2 GiB, 1.5 GiB free and a 0.6 GiB old file, 2.1 GiB passes
                // against 2 GiB plus 1024 bytes.
                if (room + already < end + 1024)
                { ((IDisposable)source).Dispose(); _session.Ui.Error(Strings.Clone_DestToSmallTitle, Strings.Clone_NotEnoughSpace(PhysicalDiskInfo.SizeText(end), PhysicalDiskInfo.SizeText(room))); return; }
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { /* let the clone find out */ }

            mapPath = destFile + ImageMapStore.Extension;
        }

        // ---------- go ----------

        Busy = true; _finished = false;
        // The log is emptied so that the report's log section covers this run alone.
        Log.Clear();
        ReportPath = null;
        ResultText = ""; ResultTone = Strings.UiTone_Info;
        _cts = new CancellationTokenSource();
        var cancel = _cts.Token;
        var progress = new Progress<CloneProgress>(Display);

        var started = DateTime.Now;
        CloneResult? result = null;
        VerifyResult? verify = null;
        string destinationLabel = destFile ?? _destinationDisk!.Display;
        ProcessLog(Strings.Clone_StartedBody(sourceLabel, destinationLabel, licensed ? "" : Strings.Common_TrialCapAppend));
        try
        {
            try
            {
                // Resume needs the map; for a file destination the image must also still exist,
                // otherwise the map describes nothing on disk.
                bool resume = _resumeIfPossible && File.Exists(mapPath) && (destFile == null || File.Exists(destFile));
                var options = new CloneOptions
                {
                    MapCells = MapCells, Limit = licensed ? null : TrialLimit, MapPath = mapPath, Resume = resume,
                    Retries = _retries, SourceId = sourceId, DestinationId = destinationLabel,
                };
                IWriteTarget? target = null;
                try
                {
                    PhysicalDiskInfo? disk = _destinationDisk;
                    ImageFormat format = _format.Value;
                    // The destination is opened on a pool thread, awaited.
                    target = await Task.Run<IWriteTarget>(() =>
                    {
                        if (destFile == null) return new DiskTarget(disk!, ProcessLog);
                        return new ImageFileTarget(destFile, format, end, resume);
                    });
                    // A non-null copy of target is captured by the lambdas, since target itself
                    // can be null.
                    IWriteTarget opened = target;
                    result = await Task.Run(() => Cloner.Run(source, opened, options, progress, ProcessLog, cancel));
                    ProcessLog(result.Completed
                        ? Strings.Clone_Log_Copied(result.Elapsed, PhysicalDiskInfo.SizeText(result.BytesFinished),
                                                   result.BytesBad != 0 ? Strings.Clone_SectorsUnreadable(result.BytesBad / 512) : Strings.Clone_Log_NoneUnreadable)
                        : Strings.Clone_Log_Stopped(PhysicalDiskInfo.SizeText(result.BytesFinished)));

                    if (result.Completed && _verifyAfter)
                    {
                        ProcessLog(Strings.Clone_Verifying);
                        // The rescue map goes to Verify only when it records any bad, skipped or
                        // untried bytes; otherwise Verify gets null.
                        var map = RescueMap.Load(mapPath, sourceId, result.Size);
                        long size = result.Size;
                        using var readBack = opened.OpenForReading();
                        verify = await Task.Run(() => Cloner.Verify(source, readBack, size,
                                                                    map != null && map.Total(new[] { Area.Bad, Area.Skipped, Area.Untried }) > 0 ? map : null,
                                                                    progress, cancel));
                        ProcessLog(verify.Ok
                            ? Strings.Clone_Verify_Ok +
                              (verify.Sha256 != null ? Strings.Clone_Verify_ChecksumSuffix(verify.Sha256) : Strings.Clone_Verify_SkippedSuffix(PhysicalDiskInfo.SizeText(verify.Skipped))) +
                              Strings.Common_Period
                            : verify.Stopped
                                ? Strings.Clone_Log_VerifyStopped
                                : Strings.Clone_Verify_Failed(verify.Mismatches.Count));
                    }
                }
                finally
                {
                    // A disk target is released and logged before it is disposed. If opening
                    // failed, target is null and this does nothing.
                    if (target is DiskTarget dt) { dt.Release(); ProcessLog(Strings.Clone_DiskReleased(dt.Disk.Number)); }
                    (target as IDisposable)?.Dispose();
                }

                // A complete copy that agrees and has no holes needs its rescue map no more.
                if (result.Completed && (verify?.Ok ?? true) && File.Exists(mapPath) && result.BytesBad == 0)
                    File.Delete(mapPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // An exception after the copy still leaves result set, so the figures below are
                // shown and a report is written; an earlier one leaves result null and skips them.
                ProcessLog(Strings.Clone_Failed + ex.Message);
                _session.Ui.Error(Strings.Ui_ReadyTitle, ex.Message);
            }
        }
        finally { ((IDisposable)source).Dispose(); Busy = false; _cts = null; }

        if (result is not null)
        {
            // Set before the final figures are written, so late progress ticks cannot overwrite
            // them.
            _finished = true;
            PassText = result.Completed
                ? verify is not { Ok: false, Stopped: false } ? Strings.Clone_PassCloned : Strings.Clone_PassFailed
                : Strings.Clone_PassStopped;
            Fraction = result.Size > 0 ? (double)result.BytesFinished / result.Size : 0;
            StatsText = Strings.Clone_StatsFinished(PhysicalDiskInfo.SizeText(result.BytesFinished), PhysicalDiskInfo.SizeText(result.Size), result.Elapsed) +
                        (result.BytesBad > 0 ? Strings.Common_Comma + Strings.Clone_SectorsUnreadable(result.BytesBad / 512) : Strings.Clone_Tail_None);
            if (!result.Completed)
            {
                ResultText = Strings.Clone_ResultStopped;
                ResultTone = Strings.UiTone_Warning;
            }
            else if (verify == null || verify.Ok || verify.Stopped)
            {
                if (result.BytesBad <= 0)
                {
                    ResultText = Strings.Clone_ResultPerfect + (verify?.Ok ?? false ? Strings.Clone_ResultVerified : "") +
                                 Strings.Common_Period + (licensed ? "" : Strings.Clone_ResultTrialNote);
                    ResultTone = Strings.UiTone_Ok;
                }
                else
                {
                    ResultText = Strings.Clone_ResultHoles(result.BytesBad / 512);
                    ResultTone = Strings.UiTone_Warning;
                }
            }
            else
            {
                ResultText = Strings.Clone_ResultFailed;
                ResultTone = Strings.UiTone_Alert;
            }
            // Stored explicitly so the result stays in the status line until the next change of
            // choice clears it.
            Status = ResultText;
            ReportPath = WriteReport(sourceLabel, destinationLabel, started, result, verify, licensed, destFile);
        }
    }

    /// <summary>
    /// Does nothing when no run is active, because _cts is null then.
    /// </summary>
    private void Stop() => _cts?.Cancel();

    /// <summary>
    /// Builds a plain-text report of the run's identity, figures, verify outcome, notes, bad
    /// regions and this run's log lines, and returns the path it was written to.
    /// </summary>
    private string WriteReport(string from, string to, DateTime started, CloneResult r, VerifyResult? v, bool licensed,
                               string? imagePath)
    {
        var b = new StringBuilder();
        b.AppendLine(Branding.ReportTitle);
        b.AppendLine(Strings.Clone_Report_Identification(Branding.ProductName, Branding.Version));
        b.AppendLine(new string('-', 72));
        b.AppendLine(Strings.Clone_Report_Started(started));
        b.AppendLine(Strings.Clone_Report_Elapsed(r.Elapsed));
        b.AppendLine(Strings.Clone_Report_From(from));
        b.AppendLine(Strings.Clone_Report_To(to));
        b.AppendLine(Strings.Clone_Report_Size(r.Size, PhysicalDiskInfo.SizeText(r.Size), licensed ? "" : Strings.Clone_Report_TrialCap));
        b.AppendLine(Strings.Clone_Report_Result_Line(r.Completed ? Strings.Clone_Report_Result_Completed : Strings.Clone_Report_Result_Stopped, r.Resumed ? Strings.Clone_Report_Result_Resumed : ""));
        b.AppendLine(Strings.Clone_Report_Copied(r.BytesFinished));
        // Hole bytes are also given as 512-byte sectors.
        b.AppendLine(Strings.Clone_Report_Holes(r.BytesBad, r.BytesBad / 512));
        if (v != null)
        {
            b.AppendLine(Strings.Clone_Report_Verify(v.Ok ? Strings.Clone_Verify_Verified : v.Stopped ? Strings.Clone_Verify_Stopped : $"{v.Mismatches.Count} mismatched sectors", v.Compared, v.Skipped));
            if (v.Sha256 != null) b.AppendLine(Strings.Clone_Report_Sha256(v.Sha256));
        }
        foreach (string n in r.Notes) b.AppendLine(Strings.Clone_Report_Note(n));
        if (r.BadRegions.Count > 0)
        {
            b.AppendLine(); b.AppendLine(Strings.Report_BadBlocks_Title);
            // At most 5000 regions are listed, each with its sector number at/512; 5200 regions
            // would list 5000 and then a line counting the other 200.
            foreach (var (at, len) in r.BadRegions.Take(5000))
                b.AppendLine(Strings.Report_BadBlocks_Line(at, len, at / 512));
            if (r.BadRegions.Count > 5000) b.AppendLine(Strings.Report_BadBlocks_More(r.BadRegions.Count - 5000));
        }
        b.AppendLine();
        b.AppendLine(Strings.Report_Log_Title);
        foreach (string l in Log) b.AppendLine("  " + l);

        // An image's report goes beside the image with the image's name as a prefix; a disk
        // clone's report goes to the case's reports folder.
        string dir = imagePath != null ? Path.GetDirectoryName(imagePath)! : Path.Combine(_session.EnsureCase().Root, Strings.Report_Reports_Dir);
        Directory.CreateDirectory(dir);
        string name = imagePath != null ? Path.GetFileName(imagePath) + "_" : "";
        // The name is passed through PathSafety.UniquePath before the text is written.
        string path = PathSafety.UniquePath(Path.Combine(dir, name + Strings.Report_Save_Name(DateTime.Now)));
        File.WriteAllText(path, b.ToString());
        return path;
    }

    /// <summary>
    /// A cancelled picker returns null and leaves the current choice unchanged; the other two
    /// pickers do the same.
    /// </summary>
    private void PickSource() { string? p = _session.Ui.PickFile(Strings.Clone_PickSource, DiskImage.Filter); if (p != null) SourceFile = p; }
    private void PickFolder() { string? f = _session.Ui.PickFolder(Strings.Clone_PickFolder); if (f != null) DestinationFolder = f; }
    private void OpenReport() { if (ReportPath != null) _session.Ui.OpenPath(ReportPath); }
}
