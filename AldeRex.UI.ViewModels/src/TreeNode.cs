/*
 * Models one node of a lazily filled tree. A node given a loader shows a single placeholder child
 * until it is first expanded, then replaces it with the loader's children. Volume, Folder and
 * CarvedCategory are optional init-only values attached to a node.
 */
using System.Collections.ObjectModel;
using AldeRex.FileSystems;
using AldeRex.Recovery;

namespace AldeRex.UI.ViewModels;

/// <summary>ボリューム一覧のツリー項目。フォルダは展開時に遅延読み込みする。</summary>
public sealed class TreeNode : ObservableObject
{
    private readonly Func<TreeNode, IEnumerable<TreeNode>>? loader;
    private bool loaded;

    public TreeNode(string title, string glyph, Func<TreeNode, IEnumerable<TreeNode>>? load = null)
    {
        Title = title;
        Glyph = glyph;
        loader = load;
        if (load is not null)
        {
            // The placeholder makes the node show as expandable before its real children exist.
            Children.Add(new TreeNode(UiStrings.eT(), UiStrings.a(), null));
        }
    }

    public string Title { get; }
    public string Glyph { get; }
    public ObservableCollection<TreeNode> Children { get; } = new();
    public VolumeResult? Volume { get; init; }
    public FsEntry? Folder { get; init; }
    public string? CarvedCategory { get; init; }

    public string Tone { get; init; } = UiStrings.bS();
    private bool expanded;

    public bool IsExpanded
    {
        get => expanded;
        set
        {
            Set(ref expanded, value);
            if (value && !loaded && loader is not null)
            {
                // loaded is set before the loader runs, so the loader is called at most once, even
                // if it throws; collapsing a node never unloads its children.
                loaded = true;
                Children.Clear();
                foreach (var child in loader(this))
                {
                    Children.Add(child);
                }
            }
        }
    }
}
