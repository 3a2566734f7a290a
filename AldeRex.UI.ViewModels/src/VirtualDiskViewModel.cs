/*
 * Lets the user pick a virtual-disk file or scan a folder of them. Each file is resolved into a
 * DiskChain whose links run outermost first, and the chain is shown as rows with notes. Selecting
 * a row opens that level read-only through VirtualDiskChain.Open, reads its partition table and
 * identifies a file system for each span in the preview. The chain and the opened flag are shared
 * state: Load resets both, Inspect sets Opened only after a successful read, and the Use and
 * SaveImage commands need a selected row and Opened. An opened level can be handed to the session
 * as a recovery source or written out as a flat image with progress and cancellation, and the
 * outermost descriptor text can be saved to a folder.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using AldeRex.Core;
using AldeRex.Core.Safety;
using AldeRex.Disk;
using AldeRex.FileSystems;
using AldeRex.Imaging;
using AldeRex.Licensing;

namespace AldeRex.UI.ViewModels;

/// <summary>
/// Reads a virtual-disk chain: choose the outermost link and the whole ancestor chain is resolved.
/// Read-only.
/// </summary>
public sealed class VirtualDiskViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    private readonly ShellViewModel shell;
    /// <summary>
    /// Cancellation source for the running SaveImage. It is non-null only while an export runs, is
    /// cleared in that method's finally block, and is what CancelCommand cancels.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Resolved chain for the currently loaded file. It is null before any load or after a failed
    /// Load, which disables every action that reads it.
    /// </summary>
    private DiskChain? chain;
    public ObservableCollection<FoundDisk> Found { get; } = new();
    public ObservableCollection<ChainRow> Chain { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();
    public ObservableCollection<string> Preview { get; } = new();

    public RelayCommand OpenFileCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand UseCommand { get; }
    public RelayCommand SaveDescriptorCommand { get; }
    public AsyncRelayCommand SaveImageCommand { get; }
    public RelayCommand CancelCommand { get; }

    public VirtualDiskViewModel(Session s, ShellViewModel shell)
    {
        session = s;
        this.shell = shell;
        OpenFileCommand = new RelayCommand(OpenFile);
        OpenFolderCommand = new RelayCommand(OpenFolder);
        // The command predicates read the backing fields. The Busy, Opened and SelectedRow setters
        // call Refresh, so these are re-evaluated whenever those values change.
        UseCommand = new RelayCommand(UseForRecovery, () => SelectedRow is not null && opened);
        SaveDescriptorCommand = new RelayCommand(SaveDescriptor, () => RebuiltDescriptor is not null);
        SaveImageCommand = new AsyncRelayCommand(SaveImage, () => SelectedRow is not null && opened && !Busy);
        CancelCommand = new RelayCommand(() => cts?.Cancel(), () => Busy);
    }

    /// <summary>
    /// Does nothing; this view's contents change only through its own load and select actions.
    /// </summary>
    public void Refresh() { }

    private string status = Loc.Ready;
    public string Status { get => status; set => Set(ref status, value); }

    private bool busy;
    /// <summary>
    /// Busy disables SaveImage while true and enables Cancel while true, so both commands are
    /// refreshed on each change.
    /// </summary>
    public bool Busy { get => busy; private set { Set(ref busy, value); SaveImageCommand.Refresh(); CancelCommand.Refresh(); } }

    private double fraction;
    public double Fraction { get => fraction; set => Set(ref fraction, value); }

    private bool opened;
    public bool Opened { get => opened; private set { Set(ref opened, value); UseCommand.Refresh(); SaveImageCommand.Refresh(); } }

    private FoundDisk? selectedFound;
    /// <summary>
    /// Choosing an entry in the found list loads it at once. Setting null clears the selection
    /// without touching the loaded chain.
    /// </summary>
    public FoundDisk? SelectedFound { get => selectedFound; set { Set(ref selectedFound, value); if (value is not null) Load(value.Path); } }

    private ChainRow? selectedRow;
    public ChainRow? SelectedRow
    {
        get => selectedRow;
        set
        {
            Set(ref selectedRow, value);
            // Inspect resets Opened to false first, so the actions stay disabled until the new
            // level has been read successfully.
            if (value is not null) Inspect(value);
            UseCommand.Refresh(); SaveImageCommand.Refresh();
        }
    }

    /// <summary>The descriptor text of the outermost link that carries one.</summary>
    public string? RebuiltDescriptor
    {
        get
        {
            if (chain is null) return null;
            // Links are ordered outermost first, so FirstOrDefault picks the outermost link that
            // has a descriptor, or null when no link carries one.
            var outermost = chain.Links.FirstOrDefault(static l => l.Descriptor is not null);
            return outermost?.Descriptor!.Text;
        }
    }

    public bool HasRebuiltDescriptor => RebuiltDescriptor is not null;
    public bool HasFound => Found.Count > 0;

    public string ChainTitle => chain is null ? Loc.NoChain
        : chain.Top.FileName + Loc.Sep + (chain.Links.Count <= 1 ? Loc.SelfContained : Loc.LevelsResolved(chain.Links.Count - 1));

    // ---------- loading ----------

    private void OpenFile()
    {
        var path = session.Ui.PickFile(Loc.OpenVirtualDisk, DiskImage.Filter);
        if (path is not null) Load(path);
    }

    private void OpenFolder()
    {
        var dir = session.Ui.PickFolder(Loc.OpenVirtualDiskFolder);
        if (dir is not null) LoadFolder(dir);
    }

    /// <summary>Scan a folder and offer every virtual disk found - the outermost (top) of each family first.</summary>
    public void LoadFolder(string dir)
    {
        Found.Clear();
        // A file is considered only if its extension is a virtual-disk format and its name does
        // not match the backing-file pattern.
        var all = Directory.EnumerateFiles(dir).Where(IsVirtualDisk).Where(NotDerived).ToList();

        // Resolve each one; anything that is a child of another disk in the folder is an inner level, not a
        // candidate the user would pick, so it is listed after the tops.
        var resolved = new Dictionary<string, DiskChain>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in all)
        {
            // A file that fails with one of these I/O or format errors is still listed, with the
            // error message in its text, but it takes no part in the ordering below.
            try { resolved[path] = VirtualDiskChain.Resolve(path); }
            catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
            {
                Found.Add(new FoundDisk(path, Path.GetFileName(path) + " - " + e.Message));
            }
        }

        var isAncestor = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every link after index 0 of any chain is an ancestor of another file. For example, if
        // child.x resolves to [child.x, base.x], base.x is marked as an ancestor.
        foreach (var (_, c) in resolved)
            foreach (var link in c.Links.Skip(1)) isAncestor.Add(link.Path);

        // False sorts before true, so files no other chain references come first and ancestors
        // follow, each group in path order.
        foreach (var (path, c) in resolved.OrderBy(kv => isAncestor.Contains(kv.Key)).ThenBy(static kv => kv.Key))
        {
            var parent = isAncestor.Contains(path)
                ? Loc.InsideAnotherDisk
                : (c.Links.Count <= 1 ? Loc.SelfContained : Loc.LevelsInside(c.Links.Count - 1));
            Found.Add(new FoundDisk(path, Path.GetFileName(path) + Loc.Sep + parent));
        }

        OnPropertyChanged(nameof(HasFound));
        Status = Found.Count == 0 ? Loc.NoVirtualDisks : Loc.VirtualDisksFound(Found.Count);
        // The selection goes through SelectedFound, whose setter calls Load for that path.
        if (Found.Count > 0 && Found[0].Text.Contains(Loc.Top)) SelectedFound = Found[0];
    }

    public void Load(string path)
    {
        // Everything from the previous chain is cleared and Opened is dropped before resolving, so
        // a failed resolve leaves an empty view rather than stale rows.
        Chain.Clear();
        Notes.Clear();
        Preview.Clear();
        Opened = false;
        try
        {
            chain = VirtualDiskChain.Resolve(path);
            for (var i = 0; i < chain.Links.Count; i++)
                Chain.Add(new ChainRow { Level = i, Link = chain.Links[i], Count = chain.Links.Count });
            foreach (var n in chain.Notes) Notes.Add(n);
            // A missing parent does not stop the load: the resolved part of the chain is still
            // shown, and the missing parent is added as a note.
            if (chain.MissingParent is not null) Notes.Add(chain.MissingParent);
            OnPropertyChanged(nameof(ChainTitle));
            OnPropertyChanged(nameof(RebuiltDescriptor));
            OnPropertyChanged(nameof(HasRebuiltDescriptor));
            SaveDescriptorCommand.Refresh();

            session.EnsureCase().Log.Info(Loc.VimLoad, Loc.VimLoadDetail(path, string.Join(" <- ", chain.Links.Select(static l => l.FileName))));
            // Selecting the first row, the outermost level, inspects it at once. On an empty chain
            // this sets null and nothing is opened.
            SelectedRow = Chain.FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        {
            chain = null;
            OnPropertyChanged(nameof(ChainTitle));
            Status = e.Message;
        }
    }

    // ---------- inspect a level ----------

    private void Inspect(ChainRow row)
    {
        Preview.Clear();
        Opened = false;
        if (chain is null) return;
        try
        {
            // The level stream is opened only for this inspection and disposed when it ends;
            // UseForRecovery and SaveImage open their own.
            using var src = VirtualDiskChain.Open(chain, row.Level);
            Preview.Add(row.Role + Loc.DetailSep + PhysicalDiskInfo.SizeText(src.Length) + Loc.VisibleToTheApp);

            var parts = PartitionTable.Read(src);
            var spans = parts.Count > 0
                ? parts.Select(static p => (p.Offset, p.Length, p.Display)).ToList()
                : new List<(long, long, string)> { (0L, src.Length, Loc.EntireImage) };

            foreach (var (off, len, display) in spans)
            {
                // Spans whose display text names an encrypted partition are reported as not
                // readable and are not probed for a file system.
                if (display.Contains(Loc.EncryptedPartition, StringComparison.OrdinalIgnoreCase))
                {
                    Preview.Add(display + Loc.IsNotReadable);
                    continue;
                }
                string fs;
                try
                {
                    // Each span is probed through a SubSource window over the level stream. An
                    // IOException is recorded for that span only, and the remaining spans are
                    // still probed.
                    var id = FileSystemDetector.Identify(new SubSource(src, off, len));
                    fs = id is null ? Loc.FsCouldNotIdentify : id + Loc.FsRecognized;
                }
                catch (IOException) { fs = Loc.FsCouldNotRead; }
                Preview.Add(display + Loc.DetailSep + fs);
            }

            if (parts.Count == 0) Preview.Add(Loc.VisibleFileSystems);
            // Opened becomes true only after every span has been listed; any exception caught
            // below leaves it false.
            Opened = true;
            Status = $"{Loc.LevelOpenPrefix}{row.Role}{Loc.InHeadOf}{chain.Top.FileName}{Loc.ReadOnlySuffix}";
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException)
        {
            Status = Loc.CouldNotOpenLevel + e.Message;
        }
    }

    private void UseForRecovery()
    {
        var row = SelectedRow!;
        // This stream is not disposed here; it becomes the Block of the session's recovery source.
        var open = VirtualDiskChain.Open(chain!, row.Level);

        session.Source = new RecoverySource
        {
            Block = open,
            Kind = SourceKind.Image,
            Title = $"{chain!.Top.FileName}{Loc.Sep}{row.Role}",
        };
        session.EnsureCase().Log.Info(Loc.VimLoad,
            Loc.VimOpenedLevel(chain.Top.FileName, row.File, row.Role));

        shell.Navigate(ModuleNav.DataRecovery);
    }

    private void SaveDescriptor()
    {
        var descriptor = RebuiltDescriptor;
        if (descriptor is null || chain is null) return;

        var folder = session.Ui.PickFolder(Loc.WhereToSaveDescriptor);
        if (folder is null) return;

        // Uses the same first-link-with-a-descriptor rule as RebuiltDescriptor, so the file is
        // named after the link whose text is being saved.
        var outer = chain.Links.First(static l => l.Descriptor?.Text is not null).FileName;
        var output = PathSafety.UniquePath(Path.Combine(folder, outer));
        try
        {
            File.WriteAllText(output,
                descriptor.Replace("CID=fffffffe", "CID=00000000"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Status = e.Message; return; }

        Status = Loc.DescriptorSavedTo + output;
        session.EnsureCase().Log.Info(Loc.VimLoad, Status);
    }

    private async Task SaveImage()
    {
        // The licence check comes before any folder prompt, so an unlicensed user is told why and
        // nothing is written.
        if (!session.License.Allows(Feature.ImageExport))
        {
            session.Ui.Inform(Loc.LicenseRequired, LicenseManager.Explain(Feature.ImageExport));
            return;
        }

        var folder = session.Ui.PickFolder(Loc.WhereToRebuildLevel);
        if (folder is null) return;

        var row = SelectedRow!;
        var name = Path.GetFileNameWithoutExtension(chain!.Top.FileName);
        // Level 0 is the top itself and is tagged as rebuilt; deeper levels are tagged with their
        // role in lower case.
        var tag = row.Level == 0 ? Loc.Rebuilt : row.Role.ToLowerInvariant();
        var output = PathSafety.UniquePath(Path.Combine(folder, name + Loc.RebuildSep + tag + Loc.Dd));

        Busy = true;
        cts = new CancellationTokenSource();
        // Progress reports a fraction, and the P0 format shows it as a whole percentage, such as
        // 38% for 0.375.
        var progress = new Progress<double>(p => { Fraction = p; Status = $"{Loc.WritingProgress}{p:P0}"; });
        try
        {
            using var src = VirtualDiskChain.Open(chain!, row.Level);
            var written = await ImageExport.WriteAsync(src, output, progress, cts.Token);
            Status = Loc.LevelWritten(output, written);
            session.EnsureCase().Log.Info(Loc.VimLoad, Status);
        }
        catch (OperationCanceledException) { Status = Loc.LevelWriteStopped; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Status = e.Message; }
        finally { Busy = false; cts = null; }
    }

    // ---------- classification ----------

    /// <summary>True when the file's extension is one of the virtual-disk formats.</summary>
    private static bool IsVirtualDisk(string path)
    {
        // The extension is lowercased first, so the comparison ignores case on the file side.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == Loc.VirtualDiskExt1 || ext == Loc.VirtualDiskExt2 || ext == Loc.VirtualDiskExt3
            || ext == Loc.VirtualDiskExt4 || ext == Loc.VirtualDiskExt5;
    }

    /// <summary>True when the file name does not match the backing-file pattern.</summary>
    private bool NotDerived(string path)
        => !Regex.IsMatch(Path.GetFileName(path), Loc.BackingFilePattern, RegexOptions.IgnoreCase);
}
