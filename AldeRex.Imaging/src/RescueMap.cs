/*
 * Tracks how far recovery of the range [0, Size) has come, as a sorted, gap-free list of intervals
 * kept in three parallel lists, each tagged with an Area state. Set overwrites a range and merges
 * equal neighbours, while the query methods use Index to find the interval holding an offset by
 * binary search. Save writes the intervals as JSON triples, and Load rebuilds a map by replaying
 * them through Set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AldeRex.Imaging;

/// <summary>Merkt sich pro Bereich, wie weit die Rettung gekommen ist.</summary>
public sealed class RescueMap
{
    public long Size { get; }
    /// <summary>
    /// The three lists share one index per interval; ends[i] equals starts[i + 1].
    /// </summary>
    private readonly List<long> starts = []; // sortiert, nicht überlappend, lückenlos
    private readonly List<long> ends = [];
    private readonly List<Area> states = [];

    public RescueMap(long size)
    {
        Size = size;
        // A size of zero leaves the lists empty.
        if (size > 0) { starts.Add(0); ends.Add(size); states.Add(Area.Todo); }
    }

    public int Count => starts.Count;

    private int Index(long pos)
    {
        // A miss gives the insertion point ~i, and the interval before it holds pos: starts [0,
        // 100, 300] with pos 150 gives 1.
        int i = starts.BinarySearch(pos);
        return i < 0 ? Math.Max(0, ~i - 1) : i;
    }

    public void Set(long start, long end, Area state)
    {
        end = Math.Min(end, Size);
        if (end <= start) return;
        // The interval at from holds start, and to stops one past the last interval starting
        // before end, so from..to-1 is every interval the new range touches.
        int from = Index(start);
        int to = from;
        while (to < starts.Count && starts[to] < end) to++;

        var pieces = new List<(long Start, long End, Area State)>();
        if (starts[from] < start) pieces.Add((starts[from], start, states[from]));
        pieces.Add((start, end, state));
        if (ends[to - 1] > end) pieces.Add((end, ends[to - 1], states[to - 1]));

        starts.RemoveRange(from, to - from);
        ends.RemoveRange(from, to - from);
        states.RemoveRange(from, to - from);
        starts.InsertRange(from, pieces.Select(p => p.Start));
        ends.InsertRange(from, pieces.Select(p => p.End));
        states.InsertRange(from, pieces.Select(p => p.State));

        // Benachbarte Bereiche mit gleichem Zustand wieder zusammenfassen
        int i = from + (pieces[0].Start < start ? 1 : 0);
        // i is the new range, the only interval that can now share a state with a neighbour;
        // merging the next one first keeps i valid for the previous one.
        if (i + 1 < starts.Count && states[i + 1] == states[i]) { ends[i] = ends[i + 1]; Remove(i + 1); }
        if (i > 0 && states[i - 1] == states[i]) { ends[i - 1] = ends[i]; Remove(i); }
    }

    private void Remove(int i) { starts.RemoveAt(i); ends.RemoveAt(i); states.RemoveAt(i); }

    /// <summary>Nächster Bereich ab <paramref name="pos"/> mit diesem Zustand.</summary>
    public (long Start, long End)? Next(Area state, long pos = 0)
    {
        // The returned start is clipped to pos, so a match that began earlier is returned only
        // from pos on.
        for (int i = Index(pos); i < starts.Count; i++)
            if (states[i] == state && ends[i] > pos)
                return (Math.Max(starts[i], pos), ends[i]);
        return null;
    }

    public long Total(params Area[] states)
    {
        long total = 0;
        for (int i = 0; i < starts.Count; i++) if (states.Contains(this.states[i])) total += ends[i] - starts[i];
        return total;
    }

    public List<(long Start, long End)> Ranges(params Area[] states)
    {
        var result = new List<(long, long)>();
        for (int i = 0; i < starts.Count; i++) if (states.Contains(this.states[i])) result.Add((starts[i], ends[i]));
        return result;
    }

    public Area StateAt(long pos) => states[Index(pos)];

    /// <summary>Zustand pro Abschnitt für die Kartenanzeige (der schlechteste Zustand gewinnt).</summary>
    public Area[] Summary(int cells)
    {
        var result = new Area[cells];
        if (Size == 0) return result;
        for (int cell = 0; cell < cells; cell++)
        {
            long start = Size * cell / cells;
            // Integer division splits Size evenly, and end is at least start + 1 so each cell
            // still sees an interval when cells exceed Size. With Size 1000 and 4 cells, cell 1
            // covers [250, 500).
            long end = Math.Max(start + 1, Size * (cell + 1) / cells);
            Area best = Area.Finished;
            bool todo = false;
            for (int i = Index(start); i < starts.Count && starts[i] < end; i++)
            {
                if (states[i] == Area.Bad) { best = Area.Bad; break; }
                if (states[i] == Area.Scrape) best = Area.Scrape;
                if (states[i] == Area.Todo) todo = true;
            }
            result[cell] = best == Area.Finished && todo ? Area.Todo : best;
        }
        return result;
    }

    public void Save(string path, string source, string destination)
    {
        var model = new RescueMapState
        {
            Version = 1, Source = source, Destination = destination, Size = Size,
            Intervals = Enumerable.Range(0, starts.Count).Select(i => new[] { starts[i], ends[i], (int)states[i] }).ToList()
        };
        // If the write fails partway, path still holds the previous map.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(model));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>The map saved for this source and size, or null when there is none, it is damaged,
    /// or it belongs to another source or size.</summary>
    public static RescueMap? Load(string path, string sourceId, long size)
    {
        if (!File.Exists(path)) return null;
        RescueMapState? model;
        try { model = JsonSerializer.Deserialize<RescueMapState>(File.ReadAllText(path)); }
        catch (JsonException) { return null; }
        // The pattern also rejects a null model; the stored destination is not compared.
        if (model is not { Version: 1 } || model.Source != sourceId || model.Size != size) return null;
        var map = new RescueMap(size);
        foreach (var i in model.Intervals.Where(i => i.Length == 3)) map.Set(i[0], i[1], (Area)i[2]);
        return map;
    }

    private sealed class RescueMapState
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("destination")] public string Destination { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("intervals")] public List<long[]> Intervals { get; set; } = [];
    }
}
