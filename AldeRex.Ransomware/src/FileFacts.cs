using System.Security.Cryptography;
using System.Text;

namespace AldeRex.Ransomware;

/// <summary>What a file is, before any judgement: names, size, hashes, format by its first bytes,
/// entropy of its head and the readable strings in it.</summary>
public sealed class FileFacts
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Hex digests; empty when the file was not hashed.</summary>
    public string Sha256 { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public string Md5 { get; set; } = "";
    /// <summary>The format its first bytes show, or null when none is known.</summary>
    public string? DetectedFormat { get; set; }
    public string HeaderHex { get; set; } = "";
    /// <summary>Entropy of the first 64 KiB, bits per byte.</summary>
    public double Entropy { get; set; }
    public List<string> AsciiStrings { get; set; } = [];

    private const int HeadBytes = 64 * 1024;

    public static FileFacts Read(string path, bool hash = true, CancellationToken ct = default)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan);
        var head = new byte[(int)Math.Min(HeadBytes, fs.Length)];
        fs.ReadExactly(head);
        var facts = new FileFacts
        {
            Path = path,
            Name = System.IO.Path.GetFileName(path),
            Size = fs.Length,
            DetectedFormat = Formats.FromMagic(head)?.Name,
            HeaderHex = Convert.ToHexString(head.AsSpan(0, Math.Min(32, head.Length))),
            Entropy = Randomness.Entropy(head),
        };
        var ids = new List<string>();
        ExtractStrings(head, ids, facts.AsciiStrings, 100);
        facts.AsciiStrings.InsertRange(0, ids);
        if (!hash) return facts;
        fs.Position = 0;
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[1 << 20];
        for (int n; (n = fs.Read(buffer)) > 0;)
        {
            ct.ThrowIfCancellationRequested();
            sha256.AppendData(buffer, 0, n);
            sha1.AppendData(buffer, 0, n);
            md5.AppendData(buffer, 0, n);
        }
        facts.Sha256 = Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant();
        facts.Sha1 = Convert.ToHexString(sha1.GetHashAndReset()).ToLowerInvariant();
        facts.Md5 = Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant();
        return facts;
    }

    /// <summary>
    /// Runs of at least 6 printable ASCII characters (or the same in UTF-16LE): those that look like
    /// a path or address (a slash, backslash or colon) go to paths, the others to ids; at most
    /// limit of each.
    /// </summary>
    public static void ExtractStrings(byte[] data, List<string> ids, List<string> paths, int limit)
    {
        void Take(string s)
        {
            var list = s.IndexOfAny(['\\', '/', ':']) >= 0 ? paths : ids;
            if (list.Count < limit && !list.Contains(s)) list.Add(s);
        }
        foreach (var step in new[] { 1, 2 })
        {
            var run = new StringBuilder();
            for (var i = 0; i + step <= data.Length; i += step)
            {
                var c = data[i];
                var printable = c is >= 0x20 and < 0x7F && (step == 1 || data[i + 1] == 0);
                if (printable) { run.Append((char)c); continue; }
                if (run.Length >= 6) Take(run.ToString());
                run.Clear();
            }
            if (run.Length >= 6) Take(run.ToString());
        }
    }
}

/// <summary>The file formats the analysis knows by extension and by signature.</summary>
public static class Formats
{
    private static byte[] B(string s) => Encoding.Latin1.GetBytes(s);
    private static (int, byte[])[] M(params (int, byte[])[] m) => m;

    public static readonly FileFormat Unknown = new("unknown", "unknown", [], [], false, []);

    public static readonly IReadOnlyList<FileFormat> All =
    [
        new("pdf", "PDF", [".pdf"], M((0, B("%PDF-"))), true, [B("endobj"), B("stream")], EndMarker: B("%%EOF")),
        new("zip", "ZIP", [".zip", ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".jar", ".apk"], M((0, B("PK\x03\x04"))), true, [B("PK\x01\x02")]),
        new("ole", "MS Office 97-2003", [".doc", ".xls", ".ppt", ".msg"], M((0, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1])), false, [], SizeUnit: 512),
        new("rtf", "RTF", [".rtf"], M((0, B("{\\rtf"))), false, []),
        new("jpg", "JPEG", [".jpg", ".jpeg"], M((0, [0xFF, 0xD8, 0xFF])), true, [], EndMarker: [0xFF, 0xD9]),
        new("png", "PNG", [".png"], M((0, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])), true, [B("IDAT")], EndMarker: [0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82]),
        new("gif", "GIF", [".gif"], M((0, B("GIF8"))), true, []),
        new("bmp", "BMP", [".bmp"], M((0, B("BM"))), false, []),
        new("tif", "TIFF", [".tif", ".tiff"], M((0, B("II*\0")), (0, B("MM\0*"))), false, []),
        new("mp4", "MP4/MOV", [".mp4", ".mov", ".m4a", ".3gp"], M((4, B("ftyp"))), true, []),
        new("avi", "AVI", [".avi"], M((8, B("AVI "))), true, []),
        new("wav", "WAV", [".wav"], M((8, B("WAVE"))), false, []),
        new("mp3", "MP3", [".mp3"], M((0, B("ID3"))), true, []),
        new("7z", "7-Zip", [".7z"], M((0, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C])), true, []),
        new("rar", "RAR", [".rar"], M((0, B("Rar!\x1A\x07"))), true, []),
        new("gz", "gzip", [".gz", ".tgz"], M((0, [0x1F, 0x8B])), true, []),
        new("sqlite", "SQLite", [".sqlite", ".db", ".sqlite3"], M((0, B("SQLite format 3\0"))), false, [], PageSize: 4096),
        new("mdf", "MS SQL data", [".mdf", ".ndf"], M((0, [0x01, 0x0F])), false, [], SizeUnit: 8192, PageSize: 8192),
        new("ldf", "MS SQL log", [".ldf"], [], false, [], SizeUnit: 512),
        new("bak", "MS SQL backup", [".bak"], M((0, B("TAPE"))), false, []),
        new("vmdk", "VMDK", [".vmdk"], M((0, B("KDMV")), (0, B("# Disk DescriptorFile"))), false, [], SizeUnit: 512),
        new("vhd", "VHD", [".vhd"], M((0, B("conectix"))), false, [], SizeUnit: 512),
        new("vhdx", "VHDX", [".vhdx"], M((0, B("vhdxfile"))), false, []),
        new("vbk", "Veeam backup", [".vbk", ".vib", ".vrb"], [], true, []),
        new("pe", "Windows executable", [".exe", ".dll", ".sys"], M((0, B("MZ"))), false, []),
        new("pst", "Outlook data", [".pst", ".ost"], M((0, B("!BDN"))), false, []),
        new("psd", "Photoshop", [".psd"], M((0, B("8BPS"))), false, []),
        new("txt", "text", [".txt", ".csv", ".log", ".xml", ".html", ".htm", ".json", ".ini", ".md"], [], false, []),
    ];

    /// <summary>The format of an extension given with or without its dot; Unknown, never null.</summary>
    public static FileFormat ForExtension(string? ext)
    {
        if (string.IsNullOrEmpty(ext)) return Unknown;
        var dotted = ext.StartsWith('.') ? ext : "." + ext;
        return All.FirstOrDefault(f => f.Extensions.Contains(dotted, StringComparer.OrdinalIgnoreCase)) ?? Unknown;
    }

    /// <summary>The first format whose signature the bytes carry.</summary>
    public static FileFormat? FromMagic(ReadOnlySpan<byte> head)
    {
        foreach (var f in All)
            if (f.HasMagic(head)) return f;
        return null;
    }
}

/// <summary>Extensions that route a file to its own analysis.</summary>
public static class InterestingExt
{
    /// <summary>MS-SQL data files, for the page analysis.</summary>
    public static readonly HashSet<string> DatabaseFiles = new(StringComparer.OrdinalIgnoreCase) { ".mdf", ".ndf" };
    /// <summary>Virtual disks, for the disk and guest-volume analysis.</summary>
    public static readonly HashSet<string> BackupFiles = new(StringComparer.OrdinalIgnoreCase) { ".vmdk", ".vhd", ".vhdx" };
    public static readonly HashSet<string> VeeamFiles = new(StringComparer.OrdinalIgnoreCase) { ".vbk", ".vib", ".vrb" };
}

public static class EncryptedMarkers
{
    /// <summary>A tag some ransomware writes into the name beside the appended extension; it is
    /// taken out so an encrypted copy and its original meet on the same name.</summary>
    public const string Marker = ".encrypted";
}
