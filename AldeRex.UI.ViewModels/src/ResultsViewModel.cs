using System.Collections.ObjectModel;
using System.Text;
using AldeRex.Carving;
using AldeRex.Disk;
using AldeRex.FileSystems;
using AldeRex.Recovery;

namespace AldeRex.UI.ViewModels;

/// <summary>
/// What the scan found: a tree of the volumes (folders load when opened) and one node of the files
/// found by content, grouped by extension; the rows of the selected node; a preview of the selected
/// file; and the ticks, which live in Session.Selection.
/// </summary>
public sealed class ResultsViewModel : ObservableObject, IRefreshable
{
    private const int PreviewBytes = 1 << 20;
    private readonly Session session;
    private readonly ShellViewModel shell;
    /// <summary>The volume of every entry a row has shown, for ticking it.</summary>
    private readonly Dictionary<FsEntry, VolumeResult> volumeOf = [];
    private ScanResult? shown;
    private TreeNode? selectedNode;
    private FileRow? selectedRow;
    private object? previewImage;
    private string previewText = "";

    public ResultsViewModel(Session s, ShellViewModel shell)
    {
        session = s;
        this.shell = shell;
        CheckAllCommand = new RelayCommand(CheckAll, () => Rows.Count > 0);
        RecoverCommand = new RelayCommand(() => this.shell.Navigate(ia.lk.fU()), () => session.Selection.Count > 0);
        Refresh();
    }

    public ObservableCollection<TreeNode> Tree { get; } = new();
    public ObservableCollection<FileRow> Rows { get; } = new();
    public RelayCommand CheckAllCommand { get; }
    public RelayCommand RecoverCommand { get; }

    public TreeNode? SelectedNode
    {
        get => selectedNode;
        set
        {
            Set(ref selectedNode, value);
            ShowRows(value);
        }
    }

    public FileRow? SelectedRow
    {
        get => selectedRow;
        set
        {
            Set(ref selectedRow, value);
            ShowPreview(value);
        }
    }

    /// <summary>The bytes of an image file, for the view to decode; null for anything else.</summary>
    public object? PreviewImage { get => previewImage; private set => Set(ref previewImage, value); }
    /// <summary>The start of a text file; empty for anything else.</summary>
    public string PreviewText { get => previewText; private set => Set(ref previewText, value); }

    public string Summary => session.Result is not { } r ? "Nothing scanned yet."
        : $"{r.Volumes.Count} volume(s), {r.AllFiles.Count():N0} files ({r.AllFiles.Count(f => f.Deleted):N0} deleted), {r.Carved.Count:N0} found by content";

    public string CheckedText => session.Selection.Count == 0 ? "Nothing ticked."
        : $"{session.Selection.Count:N0} ticked, {session.Selection.Bytes / 1e6:0.0} MB";

    /// <summary>The category of a file extension, as the carver names them.</summary>
    public static string CategoryOf(string extension)
        => MediaCarver.Categories.TryGetValue(extension, out var c) ? c : "Other";

    public void Refresh()
    {
        if (!ReferenceEquals(shown, session.Result)) Build();
        OnPropertyChanged(nameof(CheckedText));
        foreach (var row in Rows) row.Changed();
        RecoverCommand.Refresh();
    }

    private void Build()
    {
        shown = session.Result;
        Tree.Clear();
        Rows.Clear();
        volumeOf.Clear();
        SelectedNode = null;
        if (shown is null) return;
        foreach (var v in shown.Volumes)
            Tree.Add(new TreeNode(v.Title, "", n => Folders(v, n.Folder!)) { Volume = v, Folder = v.FileSystem.Root });
        if (shown.Carved.Count > 0)
            Tree.Add(new TreeNode($"FILES FOUND BY CONTENT ({shown.Carved.Count:N0})", "", _ => shown.Carved
                .GroupBy(c => c.Media.Extension.TrimStart('.'))
                .OrderBy(g => g.Key)
                .Select(g => new TreeNode($"{g.Key} ({g.Count():N0})", "") { CarvedCategory = g.Key })));
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>The subfolders of a folder, and at the volume's root its lost files.</summary>
    private static IEnumerable<TreeNode> Folders(VolumeResult v, FsEntry folder)
    {
        var dirs = folder.Children.Where(c => c.IsDirectory).ToList();
        if (folder == v.FileSystem.Root && v.FileSystem.LostFiles.Children.Count > 0) dirs.Add(v.FileSystem.LostFiles);
        foreach (var d in dirs.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            yield return new TreeNode(d.Name, "", d.Children.Any(c => c.IsDirectory) ? n => Folders(v, n.Folder!) : null)
            {
                Volume = v, Folder = d, Tone = d.Deleted ? Strings.Bad : UiStrings.bS(),
            };
    }

    private void ShowRows(TreeNode? node)
    {
        Rows.Clear();
        if (node?.Folder is { } folder && node.Volume is { } v)
        {
            foreach (var e in folder.Children.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                volumeOf[e] = v;
                Rows.Add(new FileRow(this, v, e, null!));
            }
        }
        else if (node is not null && shown is not null)
        {
            foreach (var c in shown.Carved.Where(c => node.CarvedCategory is null || c.Media.Extension.TrimStart('.') == node.CarvedCategory))
                Rows.Add(new FileRow(this, null!, null!, c));
        }
        CheckAllCommand.Refresh();
    }

    private void CheckAll()
    {
        foreach (var row in Rows.Where(r => !r.IsDirectory)) SetChecked(row.Key, true);
        foreach (var row in Rows) row.Changed();
    }

    /// <summary>A file is ticked when it is in the selection, a folder when all its files are.</summary>
    public bool IsChecked(object key) => key is FsEntry { IsDirectory: true } dir
        ? Files(dir).Any() && Files(dir).All(f => session.Selection.Contains(f))
        : session.Selection.Contains(key);

    /// <summary>Ticks a carved file, a file, or every file under a folder.</summary>
    public void SetChecked(object key, bool on)
    {
        switch (key)
        {
            case CarvedFile c:
                session.Selection.Set(c, on);
                break;
            case FsEntry e when volumeOf.TryGetValue(e, out var v):
                foreach (var f in e.IsDirectory ? Files(e) : [e])
                    session.Selection.Set(v.FileSystem, f, Relative(v, f), on);
                break;
        }
        OnPropertyChanged(nameof(CheckedText));
        RecoverCommand.Refresh();
    }

    private static IEnumerable<FsEntry> Files(FsEntry dir) => dir.Descendants().Where(d => !d.IsDirectory);

    /// <summary>The folder a file is saved into: its volume, then its folders, with backslashes.</summary>
    private static string Relative(VolumeResult v, FsEntry f)
    {
        var folders = f.Path.Split('/', StringSplitOptions.RemoveEmptyEntries)[..^1];
        return string.Join('\\', folders.Prepend(v.Name));
    }

    private void ShowPreview(FileRow? row)
    {
        PreviewImage = null;
        PreviewText = "";
        if (row is null || row.IsDirectory) return;
        byte[] head;
        try
        {
            head = row.Carved is { } c && session.Source is { } src
                ? Head(src.Block, c.Media)
                : row.Entry is { } e ? row.Volume.FileSystem.ReadHead(e, PreviewBytes) : [];
        }
        catch (IOException) { return; }
        var ext = row.Entry?.Extension ?? row.Carved!.Media.Extension;
        if (CategoryOf(ext) == "Photos") PreviewImage = head;
        else if (head.Length > 0 && head.Take(4096).Count(b => b is >= 0x20 or 9 or 10 or 13) >= Math.Min(head.Length, 4096) * 0.95)
            PreviewText = Encoding.UTF8.GetString(head, 0, Math.Min(head.Length, 64 * 1024));
    }

    private static byte[] Head(IBlockSource src, CarvedMedia m)
    {
        var b = new byte[(int)Math.Min(m.Length, PreviewBytes)];
        src.ReadTolerant(m.Offset, b);
        return b;
    }
}
