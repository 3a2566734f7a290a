using System.Buffers.Binary;
using System.Text;

namespace AldeRex.Carving;

/// <summary>A file found by its content. Offset is absolute in the scanned source; Length is the
/// exact file length; Category is one of Photos, Videos, Audio, Documents, Archives, Other.</summary>
public sealed record CarvedMedia(long Offset, long Length, string Category, string Extension, string Kind, string Resolution);

/// <summary>
/// Finds files by their signature and parses each one's structure to its exact end: JPEG, PNG, GIF,
/// BMP; MP4/MOV, AVI; WAV, MP3; PDF; ZIP and the documents packed as ZIP (OpenDocument, Office
/// Open XML), told apart by their entries; 7-Zip.
/// </summary>
public static class MediaCarver
{
    /// <summary>The category of each extension the carver gives.</summary>
    public static readonly IReadOnlyDictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "Photos", [".png"] = "Photos", [".gif"] = "Photos", [".bmp"] = "Photos",
        [".mp4"] = "Videos", [".mov"] = "Videos", [".avi"] = "Videos",
        [".wav"] = "Audio", [".mp3"] = "Audio",
        [".pdf"] = "Documents", [".odt"] = "Documents", [".ods"] = "Documents", [".odp"] = "Documents", [".odg"] = "Documents",
        [".docx"] = "Documents", [".xlsx"] = "Documents", [".pptx"] = "Documents",
        [".zip"] = "Archives", [".7z"] = "Archives",
    };

    private const long MaxScan = 256L << 20;
    private static readonly byte[] PngMagic = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] SevenZipMagic = [(byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C];

    /// <summary>Whether a sector starts like a file the carver knows; decided on 12 bytes.</summary>
    public static bool LooksLikeStart(ReadOnlySpan<byte> h)
    {
        if (h.Length < 12) return false;
        return h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF
               || h.StartsWith(PngMagic)
               || h.StartsWith("GIF87a"u8) || h.StartsWith("GIF89a"u8)
               || h[0] == 'B' && h[1] == 'M' && BinaryPrimitives.ReadUInt32LittleEndian(h[6..]) == 0
               || h[4..8].SequenceEqual("ftyp"u8)
               || h.StartsWith("RIFF"u8) && (h[8..12].SequenceEqual("AVI "u8) || h[8..12].SequenceEqual("WAVE"u8))
               || h.StartsWith("ID3"u8) && h[3] is >= 2 and <= 4
               || h[0] == 0xFF && h[1] is 0xFB or 0xFA
               || h.StartsWith("%PDF-"u8)
               || h.StartsWith("PK\x03\x04"u8)
               || h.StartsWith(SevenZipMagic);
    }

    /// <summary>The file that starts at offset, parsed to its exact end, or null when the bytes there
    /// are not a whole file of a known kind.</summary>
    public static CarvedMedia? Probe(Stream s, long offset, long sourceLength)
    {
        var r = new Reader(s, offset, sourceLength);
        var h = r.Bytes(0, 16);
        if (h.Length < 12) return null;
        try
        {
            if (h[0] == 0xFF && h[1] == 0xD8) return Jpeg(r);
            if (h[0] == 0x89 && h[1] == 'P') return Png(r);
            if (h[0] == 'G' && h[1] == 'I') return Gif(r, h);
            if (h[0] == 'B' && h[1] == 'M') return Bmp(r, h);
            if (h.AsSpan(4, 4).SequenceEqual("ftyp"u8)) return Mp4(r, h);
            if (h.AsSpan(0, 4).SequenceEqual("RIFF"u8)) return Riff(r, h);
            if (h[0] == 'I' && h[1] == 'D' || h[0] == 0xFF) return Mp3(r, h);
            if (h[0] == '%') return Pdf(r);
            if (h[0] == 'P') return Zip(r);
            if (h[0] == '7') return SevenZip(r, h);
        }
        catch (IOException) { }
        return null;
    }

    private static CarvedMedia Make(Reader r, long length, string ext, string kind, string resolution = "")
        => new(r.Start, length, Categories[ext], ext, kind, resolution);

    private static CarvedMedia? Jpeg(Reader r)
    {
        long p = 2;
        var resolution = "";
        while (true)
        {
            var m = r.Bytes(p, 4);
            if (m.Length < 4 || m[0] != 0xFF) return null;
            var marker = m[1];
            if (marker == 0xD9) return Make(r, p + 2, ".jpg", "JPEG image", resolution);
            if (marker is 0x01 or >= 0xD0 and <= 0xD7) { p += 2; continue; }
            int length = BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(2));
            if (length < 2) return null;
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) && r.Bytes(p + 5, 4) is { Length: 4 } sof)
                resolution = $"{BinaryPrimitives.ReadUInt16BigEndian(sof.AsSpan(2))}×{BinaryPrimitives.ReadUInt16BigEndian(sof)}";
            p += 2 + length;
            if (marker != 0xDA) continue;
            // Entropy-coded data runs to the next marker that is not a stuffed 00 or a restart.
            for (; ; p++)
            {
                if (p > MaxScan) return null;
                var b = r.Byte(p);
                if (b < 0) return null;
                if (b != 0xFF) continue;
                var n = r.Byte(p + 1);
                if (n is 0x00 or (>= 0xD0 and <= 0xD7)) { p++; continue; }
                break;
            }
        }
    }

    private static CarvedMedia? Png(Reader r)
    {
        if (!r.Bytes(0, 8).AsSpan().SequenceEqual(PngMagic)) return null;
        long p = 8;
        var resolution = "";
        while (true)
        {
            var c = r.Bytes(p, 16);
            if (c.Length < 12) return null;
            var length = BinaryPrimitives.ReadUInt32BigEndian(c);
            var type = Encoding.ASCII.GetString(c, 4, 4);
            if (length > MaxScan || !type.All(char.IsAsciiLetter)) return null;
            if (type == "IHDR" && c.Length == 16)
                resolution = $"{BinaryPrimitives.ReadUInt32BigEndian(c.AsSpan(8))}×{BinaryPrimitives.ReadUInt32BigEndian(r.Bytes(p + 12, 4))}";
            p += 12 + length;
            if (type == "IEND") return p <= r.Limit ? Make(r, p, ".png", "PNG image", resolution) : null;
        }
    }

    private static CarvedMedia? Gif(Reader r, byte[] h)
    {
        long p = 13;
        if ((h[10] & 0x80) != 0) p += 3 << ((h[10] & 7) + 1);
        var resolution = $"{BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(6))}×{BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(8))}";
        while (p < MaxScan)
        {
            switch (r.Byte(p))
            {
                case 0x3B: return Make(r, p + 1, ".gif", "GIF image", resolution);
                case 0x21: p = SubBlocks(r, p + 2); break;
                case 0x2C:
                    var d = r.Bytes(p, 10);
                    if (d.Length < 10) return null;
                    p += 10;
                    if ((d[9] & 0x80) != 0) p += 3 << ((d[9] & 7) + 1);
                    p = SubBlocks(r, p + 1);
                    break;
                default: return null;
            }
            if (p < 0) return null;
        }
        return null;
    }

    /// <summary>Skips GIF data sub-blocks; the position after the terminator, or -1.</summary>
    private static long SubBlocks(Reader r, long p)
    {
        for (int n; (n = r.Byte(p)) != 0; p += n + 1)
            if (n < 0 || p > MaxScan) return -1;
        return p + 1;
    }

    private static CarvedMedia? Bmp(Reader r, byte[] h)
    {
        var size = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(2));
        var dataAt = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(10));
        var dib = r.Bytes(14, 12);
        if (dib.Length < 12 || BinaryPrimitives.ReadUInt32LittleEndian(dib) is not (12 or 40 or 52 or 56 or 108 or 124)
            || dataAt < 26 || dataAt >= size || size > r.Limit) return null;
        return Make(r, size, ".bmp", "BMP image",
            $"{BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(4))}×{Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(8)))}");
    }

    private static readonly HashSet<string> Boxes = ["ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "pnot", "meta", "moof", "mfra", "sidx", "styp", "pdin", "udta"];

    private static CarvedMedia? Mp4(Reader r, byte[] h)
    {
        long p = 0;
        var moov = false;
        while (p + 8 <= r.Limit)
        {
            var b = r.Bytes(p, 16);
            if (b.Length < 8) break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(b);
            var type = Encoding.ASCII.GetString(b, 4, 4);
            if (!Boxes.Contains(type)) break;
            if (size == 1 && b.Length == 16) size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(8));
            if (size < 8 || p + size > r.Limit) return null;
            moov |= type == "moov";
            p += size;
        }
        if (!moov) return null;
        var qt = h.AsSpan(8, 4).SequenceEqual("qt  "u8);
        return Make(r, p, qt ? ".mov" : ".mp4", qt ? "QuickTime video" : "MP4 video");
    }

    private static CarvedMedia? Riff(Reader r, byte[] h)
    {
        var size = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(4)) + 8L;
        if (size < 12 || size > r.Limit) return null;
        var form = Encoding.ASCII.GetString(h, 8, 4);
        if (form == "WAVE")
        {
            var fmt = r.Bytes(12, 24);
            var rate = fmt.Length == 24 && fmt.AsSpan(0, 4).SequenceEqual("fmt "u8) ? $"{BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(12))} Hz" : "";
            return Make(r, size, ".wav", "WAV audio", rate);
        }
        return form == "AVI " ? Make(r, size, ".avi", "AVI video") : null;
    }

    private static readonly int[] Mp3Rates = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mp3Hz = [44100, 48000, 32000];

    /// <summary>An ID3v2 tag, then MPEG-1 Layer III frames to the last whole one, then an ID3v1 tag if any.</summary>
    private static CarvedMedia? Mp3(Reader r, byte[] h)
    {
        long p = 0;
        if (h[0] == 'I')
            p = 10 + ((h[6] & 0x7F) << 21 | (h[7] & 0x7F) << 14 | (h[8] & 0x7F) << 7 | (h[9] & 0x7F));
        var frames = 0;
        for (; p < MaxScan; frames++)
        {
            var f = r.Bytes(p, 4);
            if (f.Length < 4 || f[0] != 0xFF || (f[1] & 0xFE) != 0xFA) break;
            int rate = f[2] >> 4, hz = (f[2] >> 2) & 3;
            if (rate is 0 or 15 || hz == 3) break;
            p += 144000 * Mp3Rates[rate] / Mp3Hz[hz] + ((f[2] >> 1) & 1);
        }
        if (frames < 4 || p > r.Limit) return null;
        if (r.Bytes(p, 3).AsSpan().SequenceEqual("TAG"u8) && p + 128 <= r.Limit) p += 128;
        return Make(r, p, ".mp3", "MP3 audio");
    }

    /// <summary>To the last %%EOF of the file: an incremental update after one continues the file.</summary>
    private static CarvedMedia? Pdf(Reader r)
    {
        long end = -1;
        for (long p = r.IndexOf("%%EOF"u8, 5); p >= 0; p = r.IndexOf("%%EOF"u8, p + 5))
        {
            end = p + 5;
            while (r.Byte(end) is '\r' or '\n') end++;
            var next = r.Bytes(end, 8);
            if (next.Length == 0 || !(next[0] is (byte)'%' || char.IsAsciiDigit((char)next[0]) || next.AsSpan().StartsWith("xref"u8))) break;
        }
        return end < 0 ? null : Make(r, end, ".pdf", "PDF document");
    }

    /// <summary>To the end-of-central-directory record whose directory points back at this start;
    /// the entries tell an OpenDocument or Office file from a plain ZIP.</summary>
    private static CarvedMedia? Zip(Reader r)
    {
        for (long p = r.IndexOf("PK\x05\x06"u8, 4); p >= 0; p = r.IndexOf("PK\x05\x06"u8, p + 4))
        {
            var e = r.Bytes(p, 22);
            if (e.Length < 22) return null;
            long cdSize = BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(12)), cdAt = BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(16));
            if (cdAt + cdSize != p) continue;
            var end = p + 22 + BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(20));
            if (end > r.Limit) return null;
            var names = new List<string>();
            var cd = r.Bytes(cdAt, (int)Math.Min(cdSize, 1 << 20));
            for (var q = 0; q + 46 <= cd.Length && BinaryPrimitives.ReadUInt32LittleEndian(cd.AsSpan(q)) == 0x02014B50;)
            {
                int n = BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(q + 28)), x = BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(q + 30)),
                    c = BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(q + 32));
                names.Add(Encoding.UTF8.GetString(cd, q + 46, Math.Min(n, cd.Length - q - 46)));
                q += 46 + n + x + c;
            }
            var (ext, kind) = ZipKind(r, names);
            return Make(r, end, ext, kind);
        }
        return null;
    }

    private static (string Ext, string Kind) ZipKind(Reader r, List<string> names)
    {
        var local = r.Bytes(0, 30 + 8 + 80);
        if (names.FirstOrDefault() == "mimetype" && local.Length >= 38 && BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(8)) == 0)
        {
            int nameLen = BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(26)), extra = BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(28));
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(local.AsSpan(18)), 80);
            var mime = Encoding.ASCII.GetString(r.Bytes(30 + nameLen + extra, size));
            switch (mime)
            {
                case "application/vnd.oasis.opendocument.text": return (".odt", "OpenDocument text");
                case "application/vnd.oasis.opendocument.spreadsheet": return (".ods", "OpenDocument spreadsheet");
                case "application/vnd.oasis.opendocument.presentation": return (".odp", "OpenDocument presentation");
                case "application/vnd.oasis.opendocument.graphics": return (".odg", "OpenDocument drawing");
            }
        }
        if (names.Contains("[Content_Types].xml"))
        {
            if (names.Any(n => n.StartsWith("word/"))) return (".docx", "Word document");
            if (names.Any(n => n.StartsWith("xl/"))) return (".xlsx", "Excel workbook");
            if (names.Any(n => n.StartsWith("ppt/"))) return (".pptx", "PowerPoint presentation");
        }
        return (".zip", "ZIP archive");
    }

    private static CarvedMedia? SevenZip(Reader r, byte[] h)
    {
        if (!h.AsSpan().StartsWith(SevenZipMagic)) return null;
        var head = r.Bytes(12, 16);
        if (head.Length < 16) return null;
        var end = 32 + (long)BinaryPrimitives.ReadUInt64LittleEndian(head) + (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(8));
        return end > 32 && end <= r.Limit ? Make(r, end, ".7z", "7-Zip archive") : null;
    }

    /// <summary>Reads the source relative to the candidate's start, never past the source's end.</summary>
    private sealed class Reader(Stream s, long start, long sourceLength)
    {
        private readonly byte[] window = new byte[64 * 1024];
        private byte[]? block;
        private long windowAt = -1;
        private int windowLength;

        public long Start => start;
        public long Limit => sourceLength - start;

        public byte[] Bytes(long at, int count)
        {
            count = (int)Math.Max(0, Math.Min(count, Limit - at));
            var b = new byte[count];
            s.Position = start + at;
            s.ReadAtLeast(b, count, false);
            return b;
        }

        public int Byte(long at)
        {
            if (at < 0 || at >= Limit) return -1;
            if (windowAt < 0 || at < windowAt || at >= windowAt + windowLength)
            {
                windowAt = at;
                s.Position = start + at;
                windowLength = s.ReadAtLeast(window, (int)Math.Min(window.Length, Limit - at), false);
                if (windowLength == 0) return -1;
            }
            return window[at - windowAt];
        }

        /// <summary>The next place the pattern stands, from the given position, within MaxScan.</summary>
        public long IndexOf(ReadOnlySpan<byte> pattern, long from)
        {
            block ??= new byte[1 << 20];
            for (var at = from; at < Math.Min(Limit, MaxScan); at += block.Length - pattern.Length)
            {
                s.Position = start + at;
                var n = s.ReadAtLeast(block, (int)Math.Min(block.Length, Limit - at), false);
                var i = block.AsSpan(0, n).IndexOf(pattern);
                if (i >= 0) return at + i;
                if (n < block.Length) break;
            }
            return -1;
        }
    }
}
