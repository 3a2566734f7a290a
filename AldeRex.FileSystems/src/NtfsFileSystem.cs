using System.Buffers.Binary;
using System.Text;
using AldeRex.Disk;

namespace AldeRex.FileSystems;

/// <summary>
/// Read-only NTFS reader. Walks every $MFT record (live and deleted), applies the update-sequence
/// fixups, follows $ATTRIBUTE_LIST into extension records, and builds the tree from the $FILE_NAME
/// parent references. Deleted files keep their runlists, so their chance is rated against the
/// clusters $Bitmap marks as used again. Entries whose parent is gone land under LostFiles.
/// </summary>
public sealed class NtfsFileSystem : IFileSystem
{
    public string Kind => "NTFS";
    public string Label { get; private set; } = "";
    public IBlockSource Volume { get; }
    public long ClusterSize { get; }
    /// <summary>Bytes per FILE record, normally 1024.</summary>
    public int RecordSize { get; }
    public FsEntry Root { get; } = new() { Id = 5, IsDirectory = true };
    public FsEntry LostFiles { get; } = new() { Id = -1, Name = "Lost Files", IsDirectory = true };
    public IReadOnlyList<string> Notes => notes;
    /// <summary>Volume-relative byte ranges of the live $MFT's own data.</summary>
    public IReadOnlyList<Extent> MftExtents => mft;
    /// <summary>How many $MFT records carry their own index as record number.</summary>
    public long RecordsInPlace { get; private set; }

    private readonly List<string> notes = [];
    private readonly List<Extent> mft = [];
    private readonly long mirrorOffset;
    private byte[]? bitmap;

    private NtfsFileSystem(IBlockSource vol, ReadOnlySpan<byte> boot)
    {
        Volume = vol;
        int bps = BinaryPrimitives.ReadUInt16LittleEndian(boot[11..]);
        ClusterSize = (long)bps * (boot[13] <= 128 ? boot[13] : 1 << (256 - boot[13]));
        var cpr = (sbyte)boot[64];
        RecordSize = cpr < 0 ? 1 << -cpr : (int)(cpr * ClusterSize);
        mirrorOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(boot[56..]) * ClusterSize;
        if (RecordSize < 256 || RecordSize > 65536) throw new InvalidDataException("Implausible NTFS record size.");
    }

    /// <summary>Whether the sector is an NTFS boot sector, checked strictly since it runs on every
    /// candidate sector of a deep scan.</summary>
    public static bool Detect(ReadOnlySpan<byte> b)
    {
        if (b.Length < 512 || !b.Slice(3, 8).SequenceEqual("NTFS    "u8) || b[510] != 0x55 || b[511] != 0xAA) return false;
        int bps = BinaryPrimitives.ReadUInt16LittleEndian(b[11..]);
        var spc = b[13];
        var cpr = (sbyte)b[64];
        return bps is 512 or 1024 or 2048 or 4096
               && (spc is > 0 and <= 128 && (spc & (spc - 1)) == 0 || spc >= 0xF4)
               && BinaryPrimitives.ReadUInt64LittleEndian(b[40..]) > 0
               && BinaryPrimitives.ReadUInt64LittleEndian(b[48..]) > 0
               && (cpr is > 0 and <= 64 || cpr is >= -16 and <= -8);
    }

    /// <summary>Opens the volume, from its backup boot sector at the end when the first one is damaged.</summary>
    public static NtfsFileSystem Open(IBlockSource vol, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var boot = vol.Read(0, 512);
        var fromBackup = false;
        if (!Detect(boot))
        {
            boot = vol.Length >= 1024 ? vol.Read(vol.Length - 512, 512) : boot;
            if (!Detect(boot)) throw new InvalidDataException("The boot sector is not that of an NTFS volume.");
            fromBackup = true;
        }
        var fs = new NtfsFileSystem(vol, boot);
        if (fromBackup) fs.notes.Add("The boot sector is damaged; the backup at the end of the volume was used.");
        progress?.Report("NTFS volume: reading the MFT…");
        fs.LoadMft((long)BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(48)) * fs.ClusterSize);

        var records = new Dictionary<long, Record>();
        var count = fs.mft.Sum(e => e.Length) / fs.RecordSize;
        for (long i = 0; i < count; i++)
        {
            if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
            var r = fs.ReadRecord(i);
            if (r is null) continue;
            if (r.Number == i) fs.RecordsInPlace++;
            records[i] = r;
        }
        fs.Build(records, ct);
        return fs;
    }

    /// <summary>
    /// Rebuilds a file system from FILE records found at the given volume-relative offsets, left
    /// over from an earlier format of the volume. Records are keyed by the number they carry; the
    /// live $MFTMirr copies are skipped, and chances are rated against the live $Bitmap. Every entry
    /// counts as deleted, since none belongs to the live file system.
    /// </summary>
    public static NtfsFileSystem ScanForRecords(IBlockSource volume, long clusterSize, int recordSize, NtfsFileSystem live,
        IProgress<string>? progress, CancellationToken ct, List<long> hits)
    {
        var fs = new NtfsFileSystem(volume, live, clusterSize, recordSize);
        progress?.Report($"Rebuilding from {hits.Count} stray MFT records…");
        var records = new Dictionary<long, Record>();
        foreach (var at in hits.Order())
        {
            ct.ThrowIfCancellationRequested();
            if (at >= live.mirrorOffset && at < live.mirrorOffset + 4L * live.RecordSize) continue;
            if (Parse(volume.Read(at, recordSize), at) is { } r && r.Number >= 0) records.TryAdd(r.Number, r);
        }
        fs.Build(records, ct, allDeleted: true);
        return fs;
    }

    private NtfsFileSystem(IBlockSource vol, NtfsFileSystem live, long clusterSize, int recordSize)
    {
        Volume = vol;
        ClusterSize = clusterSize;
        RecordSize = recordSize;
        mirrorOffset = live.mirrorOffset;
        bitmap = live.Bitmap();
    }

    // ---- records ----

    private sealed class Attribute
    {
        public uint Type;
        public string Name = "";
        public bool NonResident;
        public ushort Flags;
        public byte[] Value = [];
        public long StartVcn, RealSize;
        public int CompressionUnit;
        public List<Extent> Runs = [];
    }

    private sealed class Record
    {
        public long Number, Base;
        public ushort Sequence;
        public bool InUse, Directory;
        public List<Attribute> Attributes = [];
    }

    /// <summary>The $MFT's own runs, from record 0 (or its mirror), its attribute list included.</summary>
    private void LoadMft(long at)
    {
        var r = Parse(Volume.Read(at, RecordSize), 0);
        if (r is null)
        {
            notes.Add("MFT record 0 is damaged; $MFTMirr was used.");
            r = Parse(Volume.Read(mirrorOffset, RecordSize), 0) ?? throw new InvalidDataException("Neither $MFT nor $MFTMirr can be read.");
        }
        var data = r.Attributes.Where(a => a.Type == 0x80 && a.Name.Length == 0 && a.NonResident).OrderBy(a => a.StartVcn).ToList();
        if (data.Count == 0) throw new InvalidDataException("The $MFT has no data runs.");
        mft.AddRange(ToBytes(data.SelectMany(a => a.Runs)));
        var size = data[0].RealSize;
        if (r.Attributes.Any(a => a.Type == 0x20))
        {
            // Extension records of the $MFT lie in the part its base record maps already.
            var more = ExtensionAttributes(r).Where(a => a.Type == 0x80 && a.Name.Length == 0 && a.NonResident && a.StartVcn > 0);
            foreach (var a in more.OrderBy(a => a.StartVcn)) mft.AddRange(ToBytes(a.Runs));
        }
        TrimTo(mft, size);
    }

    private static void TrimTo(List<Extent> runs, long size)
    {
        long pos = 0;
        for (var i = 0; i < runs.Count; i++)
        {
            if (pos >= size) { runs.RemoveRange(i, runs.Count - i); return; }
            if (pos + runs[i].Length > size) runs[i] = runs[i] with { Length = size - pos };
            pos += runs[i].Length;
        }
    }

    /// <summary>Record i of the $MFT, or null when it is not a readable FILE record.</summary>
    private Record? ReadRecord(long i)
    {
        var buffer = new byte[RecordSize];
        long pos = i * RecordSize, filled = 0;
        foreach (var e in mft)
        {
            if (filled == RecordSize) break;
            if (pos >= e.Length) { pos -= e.Length; continue; }
            var n = (int)Math.Min(RecordSize - filled, e.Length - pos);
            if (!e.Sparse) Volume.ReadTolerant(e.Offset + pos, buffer.AsSpan((int)filled, n));
            filled += n;
            pos = 0;
        }
        return Parse(buffer, i);
    }

    /// <summary>Parses a FILE record after its fixups; null when the signature or a fixup is wrong.</summary>
    private static Record? Parse(byte[] b, long where)
    {
        if (b.Length < 48 || !b.AsSpan(0, 4).SequenceEqual("FILE"u8)) return null;
        int usa = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(4)), usaCount = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(6));
        if (usa + usaCount * 2 > b.Length) return null;
        for (var k = 1; k < usaCount && k * 512 <= b.Length; k++)
        {
            var end = k * 512 - 2;
            if (b[end] != b[usa] || b[end + 1] != b[usa + 1]) return null;
            b[end] = b[usa + 2 * k];
            b[end + 1] = b[usa + 2 * k + 1];
        }
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(0x16));
        var r = new Record
        {
            Number = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(0x2C)),
            Sequence = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(0x10)),
            InUse = (flags & 1) != 0,
            Directory = (flags & 2) != 0,
            Base = (long)(BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(0x20)) & 0xFFFFFFFFFFFF),
        };
        for (int p = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(0x14)); p + 16 <= b.Length;)
        {
            var type = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 4));
            if (type == 0xFFFFFFFF || length < 16 || p + length > b.Length) break;
            var a = b.AsSpan(p, length);
            var attr = new Attribute
            {
                Type = type,
                NonResident = a[8] != 0,
                Name = Encoding.Unicode.GetString(a.Slice(BinaryPrimitives.ReadUInt16LittleEndian(a[10..]), a[9] * 2)),
                Flags = BinaryPrimitives.ReadUInt16LittleEndian(a[12..]),
            };
            if (!attr.NonResident)
            {
                var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(a[16..]);
                int off = BinaryPrimitives.ReadUInt16LittleEndian(a[20..]);
                if (off + len <= length) attr.Value = a.Slice(off, len).ToArray();
                attr.RealSize = attr.Value.Length;
            }
            else if (length >= 0x40)
            {
                attr.StartVcn = (long)BinaryPrimitives.ReadUInt64LittleEndian(a[16..]);
                attr.CompressionUnit = BinaryPrimitives.ReadUInt16LittleEndian(a[0x22..]);
                attr.RealSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(a[0x30..]);
                attr.Runs = Runlist(a[BinaryPrimitives.ReadUInt16LittleEndian(a[0x20..])..]);
            }
            r.Attributes.Add(attr);
            p += length;
        }
        return r;
    }

    /// <summary>Decodes a runlist into cluster runs (Offset and Length still in clusters).</summary>
    private static List<Extent> Runlist(ReadOnlySpan<byte> s)
    {
        var runs = new List<Extent>();
        long lcn = 0;
        for (var p = 0; p < s.Length && s[p] != 0;)
        {
            int lenSize = s[p] & 0xF, offSize = s[p] >> 4;
            if (lenSize == 0 || lenSize > 8 || offSize > 8 || p + 1 + lenSize + offSize > s.Length) break;
            long count = 0, delta = 0;
            for (var i = lenSize - 1; i >= 0; i--) count = (count << 8) | s[p + 1 + i];
            for (var i = offSize - 1; i >= 0; i--) delta = (delta << 8) | s[p + 1 + lenSize + i];
            // The offset is signed: sign-extend from its top byte.
            if (offSize > 0 && (s[p + lenSize + offSize] & 0x80) != 0) delta -= 1L << (offSize * 8);
            if (offSize > 0) lcn += delta;
            runs.Add(new Extent(offSize == 0 ? 0 : lcn, count, offSize == 0));
            p += 1 + lenSize + offSize;
        }
        return runs;
    }

    /// <summary>The attributes that a base record's $ATTRIBUTE_LIST places in extension records.</summary>
    private IEnumerable<Attribute> ExtensionAttributes(Record r)
    {
        var list = r.Attributes.First(a => a.Type == 0x20);
        var bytes = list.NonResident ? Content(list) : list.Value;
        var seen = new HashSet<long> { r.Number };
        for (var p = 0; p + 26 <= bytes.Length;)
        {
            int length = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(p + 4));
            if (length < 26) break;
            var no = (long)(BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(p + 16)) & 0xFFFFFFFFFFFF);
            if (seen.Add(no) && ReadRecord(no) is { } ext && ext.Base == r.Number)
                foreach (var a in ext.Attributes) yield return a;
            p += length;
        }
    }

    /// <summary>The whole value of a non-resident attribute (small ones: lists, $Bitmap).</summary>
    private byte[] Content(Attribute a)
    {
        using var ms = new MemoryStream();
        FileSystemExtensions.CopyExtents(Volume, ToBytes(a.Runs), a.RealSize, ms, default);
        return ms.ToArray();
    }

    private List<Extent> ToBytes(IEnumerable<Extent> runs)
        => runs.Select(e => new Extent(e.Offset * ClusterSize, e.Length * ClusterSize, e.Sparse)).ToList();

    /// <summary>The live $Bitmap (record 6): one bit per cluster, set when it is in use.</summary>
    private byte[]? Bitmap()
    {
        if (bitmap is not null || ReadRecord(6) is not { } r) return bitmap;
        var data = r.Attributes.FirstOrDefault(a => a.Type == 0x80 && a.Name.Length == 0);
        return bitmap = data is null ? null : data.NonResident ? Content(data) : data.Value;
    }

    // ---- tree ----

    private void Build(Dictionary<long, Record> records, CancellationToken ct, bool allDeleted = false)
    {
        if (records.TryGetValue(3, out var volume) && volume.Attributes.FirstOrDefault(a => a.Type == 0x60) is { } name)
            Label = Encoding.Unicode.GetString(name.Value);
        bitmap ??= Bitmap();

        var entries = new Dictionary<long, (FsEntry Entry, ushort Sequence, long Parent, ushort ParentSequence)>();
        foreach (var (no, r) in records)
        {
            if ((no & 1023) == 0) ct.ThrowIfCancellationRequested();
            if (r.Base != 0 || no == 5) continue;
            var attrs = r.Attributes.Any(a => a.Type == 0x20) && mft.Count > 0 ? r.Attributes.Concat(ExtensionAttributes(r)).ToList() : r.Attributes;
            // One name per entry: the first that is not the DOS 8.3 alias.
            var fileName = attrs.Where(a => a.Type == 0x30 && a.Value.Length >= 0x42)
                .OrderBy(a => a.Value[0x41] == 2 ? 1 : 0).FirstOrDefault();
            if (fileName is null) continue;
            var fn = fileName.Value;
            var parentRef = BinaryPrimitives.ReadUInt64LittleEndian(fn);
            var entry = NewEntry(no, r, attrs, Encoding.Unicode.GetString(fn, 0x42, Math.Min(fn[0x40] * 2, fn.Length - 0x42)), allDeleted);
            entries[no] = (entry, r.Sequence, (long)(parentRef & 0xFFFFFFFFFFFF), (ushort)(parentRef >> 48));
        }
        foreach (var (no, (entry, _, parent, parentSequence)) in entries)
        {
            FsEntry holder;
            if (parent == 5) holder = Root;
            else if (entries.TryGetValue(parent, out var p) && p.Entry.IsDirectory && p.Sequence == parentSequence && parent != no) holder = p.Entry;
            else holder = LostFiles;
            entry.Parent = holder;
            holder.Children.Add(entry);
        }
        // A directory chain that loops never reaches the root: cut it loose under LostFiles.
        foreach (var (entry, _, _, _) in entries.Values)
        {
            var steps = 0;
            for (var e = entry.Parent; e is not null && e != Root && e != LostFiles; e = e.Parent)
                if (++steps > 4096) { entry.Parent!.Children.Remove(entry); entry.Parent = LostFiles; LostFiles.Children.Add(entry); break; }
        }
    }

    private FsEntry NewEntry(long no, Record r, List<Attribute> attrs, string name, bool allDeleted)
    {
        var si = attrs.FirstOrDefault(a => a.Type == 0x10 && a.Value.Length >= 0x20)?.Value;
        var data = attrs.Where(a => a.Type == 0x80 && a.Name.Length == 0).OrderBy(a => a.StartVcn).ToList();
        var first = data.FirstOrDefault();
        var compressed = first is { NonResident: true } && (first.Flags & 0x0001) != 0;
        var e = new FsEntry
        {
            Id = no,
            Name = name,
            IsDirectory = r.Directory,
            Deleted = !r.InUse || allDeleted,
            Created = Time(si, 0),
            Modified = Time(si, 8),
            Accessed = Time(si, 0x18),
            Compressed = compressed,
            CompressionUnitBytes = compressed ? (int)(ClusterSize << first!.CompressionUnit) : 0,
            Encrypted = first is not null && (first.Flags & 0x4000) != 0,
            System = no < 16,
        };
        if (r.Directory || first is null) return e;
        e.Size = first.RealSize;
        if (!first.NonResident) e.Resident = first.Value;
        else
        {
            e.Extents.AddRange(ToBytes(data.SelectMany(a => a.Runs)));
            if (!compressed) FatFileSystem.MergeExtents(e.Extents);
        }
        if (e.Encrypted) e.Note = "EFS-encrypted: the content is copied as ciphertext.";
        if (e.Deleted && first.NonResident) Rate(e, data.SelectMany(a => a.Runs));
        return e;
    }

    /// <summary>A deleted file whose clusters $Bitmap shows in use again has been overwritten, in part or whole.</summary>
    private void Rate(FsEntry e, IEnumerable<Extent> runs)
    {
        if (bitmap is null) return;
        long used = 0, all = 0;
        foreach (var run in runs.Where(x => !x.Sparse))
            for (var c = run.Offset; c < run.Offset + run.Length; c++, all++)
                if (c >> 3 >= bitmap.Length || (bitmap[c >> 3] & (1 << (int)(c & 7))) != 0) used++;
        if (used == 0) return;
        e.Chance = used == all ? RecoveryChance.Overwritten : RecoveryChance.Partial;
        e.Note = $"{100.0 * used / all:F0}% of the file's clusters are in use again.";
    }

    private static DateTime? Time(byte[]? si, int at)
    {
        if (si is null) return null;
        var t = BinaryPrimitives.ReadInt64LittleEndian(si.AsSpan(at));
        try { return t > 0 ? DateTime.FromFileTimeUtc(t) : null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // ---- content ----

    /// <summary>Copies a file's content; returns the number of unreadable, zero-filled bytes.</summary>
    public long CopyContent(FsEntry e, Stream dest, CancellationToken ct = default)
    {
        if (e.IsDirectory) return 0;
        if (e.Resident is { } resident)
        {
            dest.Write(resident, 0, (int)Math.Min(resident.Length, e.Size));
            return 0;
        }
        if (!e.Compressed || e.CompressionUnitBytes <= 0)
            return FileSystemExtensions.CopyExtents(Volume, e.Extents, e.Size, dest, ct);

        // Per compression unit: all sparse is zeros, all allocated is stored as is, otherwise the
        // allocated clusters hold LZNT1 data that decodes to the whole unit.
        long unreadable = 0, left = e.Size, unitStart = 0;
        var unit = e.CompressionUnitBytes;
        var output = new byte[unit];
        while (left > 0)
        {
            ct.ThrowIfCancellationRequested();
            var pieces = Slice(e.Extents, unitStart, unit);
            Array.Clear(output);
            var stored = pieces.Where(p => !p.Sparse).ToList();
            var storedBytes = stored.Sum(p => p.Length);
            if (storedBytes > 0)
            {
                var input = new byte[storedBytes];
                var at = 0;
                foreach (var p in stored)
                {
                    unreadable += Volume.ReadTolerant(p.Offset, input.AsSpan(at, (int)p.Length));
                    at += (int)p.Length;
                }
                if (storedBytes >= unit) input.AsSpan(0, unit).CopyTo(output);
                else Lznt1.Decompress(input, output);
            }
            var n = (int)Math.Min(unit, left);
            dest.Write(output, 0, n);
            left -= n;
            unitStart += unit;
        }
        return unreadable;
    }

    /// <summary>The parts of the extents that map file bytes [start, start+length).</summary>
    private static List<Extent> Slice(List<Extent> extents, long start, long length)
    {
        var parts = new List<Extent>();
        long pos = 0;
        foreach (var x in extents)
        {
            var from = Math.Max(pos, start);
            var to = Math.Min(pos + x.Length, start + length);
            if (from < to) parts.Add(new Extent(x.Sparse ? 0 : x.Offset + from - pos, to - from, x.Sparse));
            pos += x.Length;
            if (pos >= start + length) break;
        }
        return parts;
    }
}
