/*
 * Holds one result row per saved file, and the totals derived from them: failures are matched on
 * one fixed status text, while partial means any unreadable bytes.
 */
namespace AldeRex.Recovery;

/// <summary>保存結果の1行。</summary>
public sealed record SaveItem(string Path, long Size, string Sha256, long UnreadableBytes, string Status);

/// <summary>保存の集計。</summary>
public sealed class SaveReport
{
    public List<SaveItem> Items { get; } = [];
    public int Saved => Items.Count(c => c.Status != "读失败");
    public int Partial => Items.Count(c => c.UnreadableBytes > 0);
    public int Failed => Items.Count(c => c.Status == "读失败");
    public long Bytes => Items.Sum(c => c.Size);
}
