using System.Buffers.Binary;
using AldeRex.Disk;

namespace AldeRex.Imaging;

/// <summary>Ziel: normale Datei (dd-Rohabbild) oder VHD-Abbild.</summary>
public sealed class ImageFileTarget : IWriteTarget
{
    /// <summary>
    /// 2040 GiB = 2040 * 2^30 bytes.
    /// </summary>
    public const long VhdMax = 2190433320960L; // 2040 GiB

    private readonly FileStream stream;
    private readonly ImageFormat format;

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public long Capacity => long.MaxValue;
    public int SectorSize => 512;

    public ImageFileTarget(string path, ImageFormat format, long size, bool resume)
    {
        if (format == ImageFormat.Vhd && size > VhdMax)
            throw new InvalidOperationException("VHD unterstützt maximal 2040 GB — für größere Datenträger ein Rohabbild (.dd) wählen.");
        Path = path;
        this.format = format;
        // Bei "Fortsetzen" die Datei NICHT abschneiden; ein neues Abbild ersetzt eine vorhandene Datei
        stream = new FileStream(path, resume ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1024 * 1024, FileOptions.RandomAccess);
        // The file is sized up front, so writes at any offset land inside it; a file that can't be
        // sized is closed again.
        try { stream.SetLength(size); }
        catch { stream.Dispose(); throw; }
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        stream.Position = offset;            // kein Lesen nötig (kein RMW): Datei ist auf volle Größe gelegt
        stream.Write(data);
    }

    public void Finish(long size)
    {
        // Trimming to the data size drops any earlier footer before a new one is written, so a
        // resumed VHD does not end up with two footers.
        stream.SetLength(size);
        if (format == ImageFormat.Vhd)
        {
            stream.Position = size;
            stream.Write(VhdFooter(size));
        }
        stream.Flush(flushToDisk: true);
    }

    public IBlockSource OpenForReading() => new ImageFileSource(Path);

    public void Dispose() => stream.Dispose();

    /// <summary>Minimaler VHD-Footer für ein Fixed-VHD.</summary>
    public static byte[] VhdFooter(long size)
    {
        var f = new byte[512];
        "conectix"u8.CopyTo(f);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(8), 2);               // Features: Reserved
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(12), 0x00010000);     // FileFormatVersion 1.0
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(16), ulong.MaxValue); // Dynamic Header entfällt (Fixed-VHD)
        // Zeitstempel: Sekunden seit 2000-01-01 UTC
        uint stamp = (uint)(DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(24), stamp);
        "alderex"u8.CopyTo(f.AsSpan(28));                                       // Creator Application
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(32), 0x00010000);     // Creator Version 1.0
        "Wi2k"u8.CopyTo(f.AsSpan(36));                                       // Creator Host OS (Windows)
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(40), (ulong)size);    // Original Size
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(48), (ulong)size);    // Current Size
        // size / 512 drops a trailing partial sector from the geometry; the size fields still hold
        // the exact byte count.
        var (cyl, heads, spt) = ChsGeometry(size / 512);                     // CHS-Geometrie
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(56), (ushort)cyl);
        f[58] = (byte)heads;
        f[59] = (byte)spt;
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(60), 2);              // Disk Type: Fixed
        Guid.NewGuid().TryWriteBytes(f.AsSpan(68));                          // UniqueId
        uint sum = 0;
        // The checksum bytes at 64..67 are still zero here, so the sum leaves them out.
        foreach (byte b in f) sum += b;                                      // Prüfsumme über alles (Feld = ~Summe)
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(64), ~sum);
        return f;
    }

    /// <summary>CHS nach der VHD-Spezifikation (Sektoren → Zylinder/Köpfe/Sektoren pro Spur).</summary>
    private static (int Cyl, int Heads, int Spt) ChsGeometry(long sectors)
    {
        // Geometry is capped at 65535 cylinders, 16 heads and 255 sectors per track; larger disks
        // all report this maximum.
        sectors = Math.Min(sectors, 65535L * 16 * 255);
        int heads, spt;
        long cylTimesHeads;
        if (sectors >= 65535L * 16 * 63) { spt = 255; heads = 16; cylTimesHeads = sectors / spt; }
        else
        {
            spt = 17; cylTimesHeads = sectors / spt;
            // Rounds up: 2048 cylinder-heads give 2 heads, which the next step raises to the
            // minimum of 4.
            heads = (int)((cylTimesHeads + 1023) / 1024);
            if (heads < 4) heads = 4;
            if (cylTimesHeads >= (long)heads * 1024 || heads > 16)
            {
                spt = 31; heads = 16; cylTimesHeads = sectors / spt;
            }
            if (cylTimesHeads >= (long)heads * 1024)
            {
                spt = 63; heads = 16; cylTimesHeads = sectors / spt;
            }
        }
        // Cylinders are rounded down, so the CHS capacity can be smaller than the disk.
        return ((int)(cylTimesHeads / heads), heads, spt);
    }
}
