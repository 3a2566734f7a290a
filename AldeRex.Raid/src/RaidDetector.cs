/*
 * Works out how a set of member disks combine into one RAID volume. Detect first trusts md
 * superblocks; failing that, it samples blocks at ProbeOffsets through Compatibility, FindPairs
 * and XorIsZero to find a whole-disk mirror, RAID10 pairs or XOR parity, and from these picks the
 * levels to try. Observe then scans every member for NTFS FILE records, and Infer derives a stripe
 * size from them. EnumerateCandidates brute-forces layouts scored by MftRun, keeping only those
 * tied at the top score. Detect re-ranks the survivors by InPlaceRecords, by Fit over Chunks and
 * by Structure.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AldeRex.Disk;
using AldeRex.FileSystems;

namespace AldeRex.Raid;

/// <summary>
/// RAIDレイアウト自動検出。stripe-unit aligned位置でのメンバー間比較でミラーのpairingを決め、
/// 全メンバーのXOR（=0ならパリティあり）を調べる。列順序–parity分散–ストライプ長は
/// $MFT先頭から連続するFILEレコード数をスコアにして総当たりで決める。ストライプ長は4K〜2M。
/// </summary>
public static class RaidDetector
{
    /// <summary>
    /// Finds the layout that members make: from md superblocks when they carry them; else a mirror
    /// when all agree; else, with mirror pairs and XOR parity telling which levels to try, the
    /// brute force over order, parity and stripe scored by in-place $MFT records, re-ranked by how
    /// well the found record runs fit each layout and confirmed by opening the volume.
    /// <paramref name="missing"/> is how many members are absent.
    /// </summary>
    public static RaidDetection Detect(IReadOnlyList<IBlockSource> members, int missing, Action<string> log, CancellationToken ct = default)
    {
        var detection = new RaidDetection();
        // Each message goes both into the returned detection's log and to the caller's callback,
        // so the two stay identical.
        void Log(string line) { detection.Log.Add(line); log(line); }
        int n = members.Count;
        if (n == 0) { Log("No members."); return detection; }

        // An IOException while reading one member's superblock counts as that member having none,
        // so detection carries on; other exceptions propagate.
        var superblocks = members.Select(m => { try { return MdSuperblock.Read(m); } catch (IOException) { return null; } }).ToList();
        if (superblocks.Any(s => s is not null) && MdSuperblock.ToLayout(superblocks, n) is { } md)
        {
            Log($"md superblocks on {superblocks.Count(s => s is not null)} of {n} members: {md.Describe()}.");
            try
            {
                // Building a RaidSource is the test that the md layout fits these members; the
                // source is disposed at once. If it throws InvalidDataException, the message is
                // logged and detection falls through to sampling.
                using var _ = new RaidSource(members, md);
                detection.Candidates.Add(new RaidCandidate(md with { Verified = true, Evidence = "md superblock" }, 1, "md superblock"));
                return detection;
            }
            catch (InvalidDataException e) { Log(e.Message); }
        }

        // Which members agree on their sampled blocks: all of them make a mirror, pairs a RAID10.
        var compatible = missing == 0 ? Compatibility(members) : null;
        // Every off-diagonal entry must be true. Members whose probes were all zero get an
        // all-false matrix, so blank disks are never reported as a mirror here.
        if (n >= 2 && compatible is not null && Enumerable.Range(0, n).All(i => Enumerable.Range(0, n).All(j => i == j || compatible[i][j])))
        {
            Log("Every member holds the same data: a mirror.");
            detection.Candidates.Add(new RaidCandidate(new RaidLayout
            {
                Level = RaidLevel.Raid1, Order = Enumerable.Range(0, n).ToArray(), Verified = true, Evidence = "identical members",
            }, 1, "identical members"));
            return detection;
        }
        var pairs = compatible is null ? null : FindPairs(compatible, n);
        // The XOR test runs only with every member present, because parity cancels only across the
        // full set.
        var parity = missing == 0 && XorIsZero(members);
        Log((pairs is null ? "No mirror pairs" : $"Mirror pairs: {string.Join(" ", pairs.Select(p => $"{p.Item1 + 1}+{p.Item2 + 1}"))}")
            + (parity ? "; the members XOR to zero (parity)." : "."));

        // Parity that XORs to zero settles RAID5; without that evidence (or with too few samples
        // to say) every level the member count allows is tried.
        var levels = new List<RaidLevel>();
        if (pairs is not null) levels.Add(RaidLevel.Raid10);
        if (parity) levels.Add(RaidLevel.Raid5);
        else
        {
            // A mirror whose samples were all empty is left to the brute force too.
            if (missing == 0) levels.AddRange([RaidLevel.Raid0, RaidLevel.Raid1]);
            // Example: n=3 with missing=1 adds RAID5 (missing ≤ 1, width 4 ≥ 3) and RAID6 (missing
            // ≤ 2, width 4 ≥ 4); RAID0 and RAID1 are skipped because a member is absent.
            if (missing <= 1 && n + missing >= 3) levels.Add(RaidLevel.Raid5);
            if (missing <= 2 && n + missing >= 4) levels.Add(RaidLevel.Raid6);
        }

        var obs = Observe(members, ct, Log);
        // Infer returns 0 when no size is evident, and then every entry of StripeSizes is tried.
        var stripe = Infer(obs);
        var strides = stripe > 0 ? [stripe] : StripeSizes;
        Log(stripe > 0 ? $"Stripe from the record runs: {stripe / 1024} KiB." : "Stripe not evident; trying every size.");
        // Pairs are only non-null when RAID10 is in the level list, so the empty fallback list is
        // never used to build RAID10 orders.
        var found = EnumerateCandidates(members, levels, missing, pairs ?? [], strides, ct);
        Log($"{found.Count} layout(s) share the best $MFT score.");

        // The volume opened through each layout ranks them: records in place first, then how the
        // record runs fit the layout, then the disk structure.
        var ranked = new List<(RaidCandidate Cand, int InPlace, double Fit, double Structure)>();
        foreach (var cand in found)
        {
            ct.ThrowIfCancellationRequested();
            var l = cand.Layout;
            var fit = Fit(l, Chunks(obs, l.StripeSize), l.StripeSize / 1024);
            double structure;
            // Each candidate opens its own source for the structure check, and that source is
            // disposed before the in-place count opens another.
            using (var src = new RaidSource(members, l)) structure = Structure(src);
            ranked.Add((cand, InPlaceRecords(members, l, ct), fit, structure));
        }
        // most is at least 1, so the score division below never divides by zero. If every count is
        // 0, no layout equals most and none is marked verified.
        var most = Math.Max(1, ranked.Select(r => r.InPlace).DefaultIfEmpty().Max());
        // Only a layout alone at the top count is verified; layouts that tie there are not told apart.
        var alone = ranked.Count(r => r.InPlace == most) == 1;
        // Score = 2·inPlace/most + fit + structure, giving in-place records up to 2 and the other
        // two terms up to 1 each. Example: 300 of a best 400 records, fit 0.5, structure 1.0 → 1.5
        // + 0.5 + 1.0 = 3.0.
        foreach (var (cand, inPlace, fit, structure) in ranked)
            detection.Candidates.Add(new RaidCandidate(
                cand.Layout with { Verified = alone && inPlace == most, Evidence = $"{cand.Why}; {inPlace} records in place; fit {fit:P0}" },
                2.0 * inPlace / most + fit + structure,
                $"{inPlace} records in place, fit {fit:P0}, structure {structure:0.0}"));
        // Sorted by descending score, so the highest-scoring layout comes first.
        detection.Candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
        Log(detection.Best is { } best ? $"Best: {best.Describe()}." : "No layout found.");
        return detection;
    }

    /// <summary>
    /// Powers of two from 4 KiB to 2 MiB in ascending order; Infer depends on this order to return
    /// the smallest size that matches.
    /// </summary>
    public static readonly int[] StripeSizes = [4096, 8192, 16384, 32768, 65536, 131072, 262144, 524288, 1048576, 2097152];

    /// <summary>
    /// 48 distinct whole-MiB offsets spread between 1 MiB and 4096 MiB (37 and 4096 are coprime).
    /// Examples: k=0 → 1 MiB, k=1 → 38 MiB, k=2 → 75 MiB.
    /// </summary>
    static readonly long[] ProbeOffsets = Enumerable.Range(0, 48).Select(k => 1048576L * (k * 37 % 4096 + 1)).ToArray();

    /// <summary>
    /// PerDisk[i] lists (byte offset on member i, MFT record number) pairs in ascending offset
    /// order.
    /// </summary>
    public sealed class RecordObs
    {
        public List<(long, long)>[] PerDisk = [];
        public int Records => PerDisk.Sum(p => p.Count);
    }

    /// <summary>
    /// A stripe-sized chunk on one member; Start and End are record numbers, not byte offsets.
    /// </summary>
    public readonly record struct Chunk(int Disk, long Row, long Start, long End);

    /// <summary>
    /// compatible[i][j]: 非ゼロのサンプル位置すべてでディスクiとディスクjの中身が一致したか。
    /// 非ゼロのサンプルが一つも無ければ全てfalse。
    /// </summary>
    static bool[][] Compatibility(IReadOnlyList<IBlockSource> disks)
    {
        // Starts all true, and a pair is cleared by the first non-zero sample on which the two
        // differ. The diagonal stays true.
        var compatible = Enumerable.Range(0, disks.Count).Select(_ => Enumerable.Repeat(true, disks.Count).ToArray()).ToArray();
        var block = disks.Select(_ => new byte[4096]).ToArray();
        int done = 0;
        // A probe must leave a full 4096-byte block before the end of the shortest member.
        long limit = disks.Min(d => d.Length) - 4096;
        foreach (long off in ProbeOffsets.Where(o => o < limit))
        {
            for (int k = 0; k < disks.Count; k++) disks[k].ReadTolerant(off, block[k]);
            // Samples that are zero on every member carry no evidence and are not counted.
            if (!block.All(b => b.All(v => v == 0)))
            {
                done++;
                for (int i = 0; i < disks.Count; i++)
                    for (int j = 0; j < disks.Count; j++)
                        if (i != j && !block[i].AsSpan().SequenceEqual(block[j]))
                            compatible[i][j] = false;
            }
        }
        // With no informative sample at all, nothing counts as matching.
        if (done == 0) foreach (var r in compatible) Array.Fill(r, false);
        return compatible;
    }

    /// <summary>一致行列から先頭から順にミラーの組を作る。4台以上の偶数台で全員が組になれなければnull。</summary>
    static List<(int, int)>? FindPairs(bool[][] compatible, int n)
    {
        // RAID10 pairing is attempted only for an even count of at least 4.
        if (n < 4 || n % 2 != 0) return null;
        var pairs = new List<(int, int)>();
        var used = new bool[n];
        for (int i = 0; i < n; i++)
        {
            if (used[i]) continue;
            // Greedy: each unused member takes the first later unused member that matches it.
            // Example: matches 0–1 and 2–3 give [(0,1),(2,3)]. A member left without a partner
            // fails the whole pairing.
            int j = Enumerable.Range(i + 1, n - i - 1).FirstOrDefault(k => !used[k] && compatible[i][k], -1);
            if (j < 0) return null;
            used[i] = used[j] = true;
            pairs.Add((i, j));
        }
        return pairs;
    }

    /// <summary>非ゼロのサンプル位置で全メンバーのXORが常に0になるか（4か所以上必要）。</summary>
    static bool XorIsZero(IReadOnlyList<IBlockSource> disks)
    {
        var acc = new byte[4096];
        var buf = new byte[4096];
        int done = 0;
        long limit = disks.Min(d => d.Length) - 4096;
        foreach (long off in ProbeOffsets.Where(o => o < limit))
        {
            // The accumulator restarts at every probe, so each offset is judged on its own.
            Array.Clear(acc);
            bool any = false;
            foreach (var disk in disks)
            {
                disk.ReadTolerant(off, buf);
                any |= buf.AsSpan().IndexOfAnyExcept((byte)0) >= 0;
                for (int s = 0; s < acc.Length; s++) acc[s] ^= buf[s];
            }
            if (any)
            {
                done++;
                // One non-zero XOR over an informative sample rules parity out.
                if (acc.AsSpan().IndexOfAnyExcept((byte)0) >= 0) return false;
            }
        }
        // Fewer than 4 informative samples returns false, so Detect then tries every level the
        // member count allows.
        return done >= 4;
    }

    // --------- record収集 ---------

    /// <summary>ディスクごとのFILEレコード検出結果（オフセット+MFT Record Number）。</summary>
    internal static RecordObs Observe(IReadOnlyList<IBlockSource> disks, CancellationToken ct, Action<string> log,
        bool useAnchor = true)
    {
        var obs = new RecordObs { PerDisk = disks.Select(_ => new List<(long, long)>()).ToArray() };
        // A 4 MiB read buffer; the scan covers at most the first 2 GiB of each member and stops
        // taking buffers once 20000 records are listed. The cap is checked only between reads, so
        // a list can exceed it by up to 4096 entries.
        var buf = new byte[4 << 20];
        const long scanLimit = 2L << 30, cap = 20000;
        for (int i = 0; i < disks.Count; i++)
        {
            long limit = Math.Min(disks[i].Length, scanLimit);
            for (long o = 0; o < limit && obs.PerDisk[i].Count < cap;)
            {
                ct.ThrowIfCancellationRequested();
                int n = (int)Math.Min(buf.Length, limit - o);
                disks[i].ReadTolerant(o, buf.AsSpan(0, n));
                // Only 1024-byte-aligned positions are tested. The bytes spell "FILE", and the
                // record number is read at offset 44, the same field MftRun reads at 0x2c.
                for (int p = 0; p + 1024 <= n; p += 1024)
                    if (buf[p] == 0x46 && buf[p+1] == 0x49 && buf[p+2] == 0x4C && buf[p+3] == 0x45 && FixupOk(buf.AsSpan(p, 1024)))
                        obs.PerDisk[i].Add((o + p, BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(p + 44))));
                o += buf.Length;
            }
        }
        // 同じ（オフセット, レコード番号）が複数ディスクに見えるものはミラーのコピーなので除去
        var shared = obs.PerDisk.SelectMany((l, d) => l.Select(x => (x.Item1, x.Item2, d)))
            .GroupBy(x => (x.Item1, x.Item2)).Where(g => g.Select(x => x.Item3).Distinct().Count() > 1)
            .Select(g => g.Key).ToHashSet();
        // With useAnchor false, copies found on several members are kept.
        if (!useAnchor) shared.Clear();
        if (shared.Count > 0)
            for (int i = 0; i < obs.PerDisk.Length; i++) obs.PerDisk[i] = obs.PerDisk[i].Where(x => !shared.Contains(x)).ToList();
        log("FILE records: " + string.Join(", ", obs.PerDisk.Select((p, i) => $"#{i + 1}={p.Count:N0}"))
            + (shared.Count <= 0 ? "" : $" ({shared.Count} shared record(s) removed)") + ".");
        return obs;
    }

    /// <summary>FILEレコードのupdate sequence（オフセット・個数=3）と各セクタ末尾の一致を確認。</summary>
    static bool FixupOk(ReadOnlySpan<byte> rec)
    {
        // The update sequence array offset is at byte 4 and its count at byte 6. A count of 3 is
        // one sequence value plus one entry for each 512-byte sector of a 1024-byte record.
        int pst = BinaryPrimitives.ReadUInt16LittleEndian(rec.Slice(4)),
            nc = BinaryPrimitives.ReadUInt16LittleEndian(rec.Slice(6));
        // The offset must lie past the 40-byte header, and the 6-byte array must fit inside the
        // record.
        if (pst < 40 || nc != 3 || pst + 6 > 1024) return false;
        var seq = BinaryPrimitives.ReadUInt16LittleEndian(rec.Slice(pst));
        // The last two bytes of each 512-byte sector (0x1FE and 0x3FE) must equal the sequence
        // value.
        return BinaryPrimitives.ReadUInt16LittleEndian(rec.Slice(0x01fe)) == seq
            && BinaryPrimitives.ReadUInt16LittleEndian(rec.Slice(0x03fe)) == seq;
    }

    /// <summary>in-placeレコード連番性から最良のストライプ長を決める。
    /// ストライプ境界で連番が切れるサイズを優先し、なければ最長の連番が収まる最小サイズ。</summary>
    internal static int Infer(RecordObs o)
    {
        var tables = o.PerDisk.Select(p => p.ToDictionary(x => x.Item1, x => x.Item2)).ToArray();
        foreach (int size in StripeSizes)
        {
            // On a striped volume, a record at a stripe-aligned offset and the record 1024 bytes
            // before it sit in different chunks, so their numbers rarely follow. A size is
            // accepted when at least 3 such boundaries exist and at least 90% are broken (e.g. 9
            // of 10).
            int straddling = 0, broken = 0;
            foreach (var t in tables)
                foreach (var (offset, number) in t)
                    if (offset % size == 0 && offset != 0 && t.TryGetValue(offset - 1024, out var prev))
                    {
                        straddling++;
                        if (number != prev + 1) broken++;
                    }
            if (straddling >= 3 && broken >= straddling * 0.9) return size;
        }
        long best = 0;
        foreach (var p in o.PerDisk)
        {
            // Fallback: the longest run of adjacent offsets with consecutive numbers on one
            // member.
            long run = 1;
            for (int i = 1; i < p.Count; i++)
            {
                run = p[i].Item1 == p[i-1].Item1 + 1024 && p[i].Item2 == p[i-1].Item2 + 1 ? run + 1 : 1;
                best = Math.Max(best, run);
            }
        }
        // Picks the smallest size that holds the run, and needs a run of at least 4. Example: a
        // run of 40 records is 40960 bytes, giving 65536. A run under 4, or over 2048 records,
        // returns 0.
        return StripeSizes.FirstOrDefault(s => s >= best * 1024L && best >= 4);
    }

    /// <summary>ストライプ先頭と末尾のレコード番号が連番で埋まっているchunkを列挙する。</summary>
    internal static List<Chunk> Chunks(RecordObs o, int stripeBytes)
    {
        var chunks = new List<Chunk>();
        for (int d = 0; d < o.PerDisk.Length; d++)
        {
            var map = new Dictionary<long, long>();
            foreach (var (off, rec) in o.PerDisk[d]) map[off] = rec;
            foreach (long row in o.PerDisk[d].Select(x => x.Item1 / stripeBytes).Distinct())
            {
                // A full chunk has records at its first and last 1024-byte slot whose numbers span
                // exactly the chunk. Example: a 64 KiB stripe has 64 slots, so first 1000 needs
                // last 1063.
                long first = row * stripeBytes, last = first + stripeBytes - 1024;
                if (map.TryGetValue(first, out long firstRecord) && map.TryGetValue(last, out long lastRecord)
                    && lastRecord - firstRecord == stripeBytes / 1024 - 1) chunks.Add(new(d, row, firstRecord, lastRecord));
            }
        }
        return chunks;
    }

    /// <summary>レコード番号で続くchunkの組のうち、レイアウト上の論理位置も隣り合う割合。</summary>
    public static double Fit(RaidLayout layout, List<Chunk> chunks, int recordsPerBlock)
    {
        int data = layout.DataDisks;
        var pos = new Dictionary<int, int>();
        // pos maps a member index to its column; -1 entries are empty columns and are left out.
        for (int s = 0; s < layout.Order.Length; s++) if (layout.Order[s] >= 0) pos[layout.Order[s]] = s;
        // Keyed by first record number. Outside RAID10, a number starting more than one chunk is
        // ambiguous and dropped; RAID10 keeps one, since mirror copies share numbers.
        var byStart = chunks.GroupBy(c => c.Start).Where(g => layout.Level == RaidLevel.Raid10 || g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First());
        long? PosOf(Chunk x)
        {
            if (!pos.TryGetValue(x.Disk, out int slot)) return null;
            switch (layout.Level)
            {
                case RaidLevel.Raid0: return x.Row * data + slot;
                // Mirror pairs occupy adjacent columns, so column/2 is the data position.
                case RaidLevel.Raid10: return x.Row * data + slot / 2;
                default:
                    // For parity levels, finds which data index the column holds in that row; a
                    // parity column gives null.
                    for (int j = 0; j < data; j++)
                        if (layout.DataSlot(x.Row, j) == slot) return x.Row * data + j;
                    return null;
            }
        }
        int pairs = 0, adds = 0;
        foreach (var c in chunks)
        {
            // Counts chunk pairs whose numbering continues, then how many of them are logically
            // adjacent under the layout. Example: 4 adjacent of 5 pairs → 0.8. Fewer than 2 pairs
            // gives 0.
            if (!byStart.TryGetValue(c.End + 1, out var next)) continue;
            pairs++;
            if (PosOf(c) is { } p1 && PosOf(next) is { } p2 && p2 == p1 + 1) adds++;
        }
        return pairs >= 2 ? (double)adds / pairs : 0;
    }

    /// <summary>列順序の候補。pairsがあればミラーの組ごとの並べ替え、
    /// なければメンバー番号と空き列(-1)の重複を除いた並べ替え。</summary>
    static IEnumerable<int[]> Orders(int members, int width, List<(int, int)>? pairs)
    {
        if (pairs != null)
        {
            // For RAID10, whole pairs are permuted and each pair keeps its own member order.
            foreach (var p in Permute(Enumerable.Range(0, pairs.Count).ToArray()))
                yield return p.SelectMany(i => new[] { pairs[i].Item1, pairs[i].Item2 }).ToArray();
            yield break;
        }
        // Absent members are -1 placeholders. The seen set removes permutations that differ only
        // in swapping placeholders; e.g. [0,1,-1,-1] has 24 permutations but 12 distinct ones.
        var slots = Enumerable.Range(0, members).Concat(Enumerable.Repeat(-1, width - members)).ToArray();
        var seen = new HashSet<string>();
        foreach (var p in Permute(slots))
            if (seen.Add(string.Join(",", p))) yield return p;
    }

    static IEnumerable<int[]> Permute(int[] a)
    {
        // Arrays longer than 9 produce nothing, which caps enumeration at 9! = 362880 orders. The
        // loop is Heap's iterative algorithm, and each yield is a copy the caller may keep.
        if (a.Length > 9) yield break;
        var v = (int[])a.Clone(); var c = new int[v.Length];
        yield return (int[])v.Clone();
        for (int i = 0; i < v.Length; )
            if (c[i] < i)
            {
                (v[i % 2 == 0 ? 0 : c[i]], v[i]) = (v[i], v[i % 2 == 0 ? 0 : c[i]]);
                yield return (int[])v.Clone(); c[i]++; i = 0;
            }
            else c[i++] = 0;
    }

    /// <summary>レベル・ストライプ長・parity配置・列順序を総当たりし、MftRunが最大のレイアウトを集める。</summary>
    static List<RaidCandidate> EnumerateCandidates(IReadOnlyList<IBlockSource> disks, IEnumerable<RaidLevel> levels,
        int missing, List<(int, int)> pairs, int[] strides, CancellationToken ct)
    {
        var results = new List<RaidCandidate>();
        // best is shared across all levels and stripes, so only layouts tying the overall top
        // score survive.
        int n = disks.Count, best = 0;
        foreach (var level in levels)
        foreach (int stripe in strides)
        {
            // For non-RAID 0 levels the width is the members plus the missing ones, giving slots for
            // absent members.
            int width = level == RaidLevel.Raid0 ? n : n + missing;
            var parities = level is RaidLevel.Raid5 or RaidLevel.Raid6
                ? Enum.GetValues<ParityLayout>() : [default(ParityLayout)];
            foreach (var parity in parities)
            foreach (var order in Orders(n, width, level == RaidLevel.Raid10 ? pairs : null))
            {
                ct.ThrowIfCancellationRequested();
                var layout = new RaidLayout { Level = level, StripeSize = stripe, Parity = parity, Order = order };
                int score;
                // A layout the RaidSource constructor rejects with InvalidDataException is
                // skipped.
                try { using var src = new RaidSource(disks, layout); score = MftRun(src); }
                catch (InvalidDataException) { continue; }
                // Runs under 4 records are treated as noise.
                if (score < 4 || score < best) continue;
                if (score > best) { best = score; results.Clear(); }
                results.Add(new(layout, 1, $"{score} in-place FILE record(s)"));
            }
        }
        return results;
    }

    /// <summary>NTFS VBR→$MFT先頭から、レコード番号が0から連続するFILEレコードの数。</summary>
    public static int MftRun(IBlockSource src, int max = 512)
    {
        try
        {
            var vbr = src.Read(0, 512);
            long part = 0;
            // If sector 0 is not an NTFS boot sector, the first partition whose start lies inside
            // the source is tried instead.
            if (!vbr.AsSpan(3, 8).SequenceEqual("NTFS    "u8))
            {
                var p = PartitionTable.Read(src).FirstOrDefault(p => p.Offset + 512 <= src.Length);
                if (p is null) return 0;
                part = p.Offset;
            }
            vbr = src.Read(part, 512);
            if (!vbr.AsSpan(3, 8).SequenceEqual("NTFS    "u8)) return 0;
            int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(vbr.AsSpan(11));
            // Values above 128 encode a power of two as a negative byte: 0xF6 (246) gives 1 << 10
            // = 1024.
            int sectorsPerCluster = vbr[13] <= 128 ? vbr[13] : 1 << (256 - vbr[13]);
            long mftOff = part + (long)BinaryPrimitives.ReadUInt64LittleEndian(vbr.AsSpan(48)) * bytesPerSector * sectorsPerCluster;
            // At most max records, and never past the end of the source.
            int want = (int)Math.Min(max, (src.Length - mftOff) / 1024);
            if (want <= 0) return 0;
            var buf = src.Read(mftOff, want * 1024);
            int n = 0;
            for (int i = 0; i < want; i++)
            {
                var r = buf.AsSpan(i * 1024, 1024);
                // Counting stops at the first non-FILE slot or out-of-sequence number. Example:
                // records 0–5 valid and slot 6 numbered 7 gives 6.
                if (!r.Slice(0, 4).SequenceEqual("FILE"u8)) break;
                var number = BinaryPrimitives.ReadUInt32LittleEndian(r.Slice(0x2c));
                if (number != i) break;
                n++;
            }
            return n;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException) { return 0; }
    }

    // --------- 候補の検証 ---------

    /// <summary>レイアウトで組み立てたボリュームをNTFSとして開き、in-placeレコード数を返す。</summary>
    static int InPlaceRecords(IReadOnlyList<IBlockSource> disks, RaidLayout layout, CancellationToken ct)
    {
        try
        {
            using var src = new RaidSource(disks, layout);
            long start = 0, length = src.Length;
            var parts = PartitionTable.Read(src);
            // Uses the first partition when a table is present; otherwise it opens the whole
            // assembled volume.
            if (parts.Count > 0)
            {
                start = parts[0].Offset;
                length = parts[0].Length;
            }
            return (int)NtfsFileSystem.Open(new SubSource(src, start, length, null), null, ct).RecordsInPlace;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException
            or ArgumentException or IndexOutOfRangeException) { return 0; }
    }

    /// <summary>構造の妥当性：MBR署名0.2、NTFS VBR0.3、$MFT先頭4レコードが揃えば0.5。</summary>
    public static double Structure(IBlockSource src)
    {
        double score = 0;
        var mbr = src.Read(0, 512);
        // Without the 0x55AA signature the score is 0, even if NTFS follows.
        if (mbr[510] != 0x55 || mbr[511] != 0xAA) return 0;
        score += 0.2;
        // Only the first NTFS partition among the first four is scored; the loop breaks after it.
        foreach (var p in PartitionTable.Read(src).Take(4))
        {
            if (p.Offset + 512 > src.Length) continue;
            var vbr = src.Read(p.Offset, 512);
            if (!vbr.AsSpan(3, 8).SequenceEqual("NTFS    "u8)) continue;
            score += 0.3;
            int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(vbr.AsSpan(11));
            int sectorsPerCluster = vbr[13] <= 128 ? vbr[13] : 1 << (256 - vbr[13]);
            long mftOff = p.Offset + (long)BinaryPrimitives.ReadUInt64LittleEndian(vbr.AsSpan(48)) * bytesPerSector * sectorsPerCluster;
            if (mftOff + 4096 > src.Length) break;
            var recs = src.Read(mftOff, 4096);
            bool ok = true;
            // The first four records must read FILE and carry numbers 0–3, so the maximum total is
            // 1.0.
            for (int s = 0; s < 4; s++)
                ok &= recs.AsSpan(s * 1024, 4).SequenceEqual("FILE"u8)
                    && BinaryPrimitives.ReadUInt32LittleEndian(recs.AsSpan(s * 1024 + 44)) == s;
            if (ok) score += 0.5;
            break;
        }
        return score;
    }
}
