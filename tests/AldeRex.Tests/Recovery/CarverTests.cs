using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using AldeRex.Carving;

namespace AldeRex.Tests.Recovery;

public class CarverTests
{
    private static byte[] Riff(string form, int bodyLength)
    {
        var b = new byte[12 + bodyLength];
        "RIFF"u8.CopyTo(b);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), b.Length - 8);
        Encoding.ASCII.GetBytes(form).CopyTo(b, 8);
        "fmt "u8.CopyTo(b.AsSpan(12));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(24), 22050);
        return b;
    }

    private static byte[] Box(string type, int bodyLength)
    {
        var b = new byte[8 + bodyLength];
        BinaryPrimitives.WriteInt32BigEndian(b, b.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(b, 4);
        return b;
    }

    private static byte[] Zip(params string[] names)
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var n in names) using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("x");
        return ms.ToArray();
    }

    private static byte[] Mp3(int frames)
    {
        var frame = new byte[417]; // 128 kbit/s at 44.1 kHz, no padding
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90;
        return [.. "ID3"u8, 3, 0, 0, 0, 0, 0, 10, .. new byte[10], .. Enumerable.Range(0, frames).SelectMany(_ => frame)];
    }

    private static byte[] SevenZip(int tail)
    {
        var b = new byte[32 + 100 + tail];
        new byte[] { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C, 0, 4 }.CopyTo(b, 0);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(12), 100);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(20), tail);
        return b;
    }

    [Fact]
    public void Each_format_is_recognised_and_ends_where_its_structure_ends()
    {
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n2 0 obj<<>>endobj\nxref\n%%EOF\n");
        byte[] gif = [.. "GIF89a"u8, 2, 0, 3, 0, 0x80, 0, 0, 1, 2, 3, 4, 5, 6, 0x2C, 0, 0, 0, 0, 2, 0, 3, 0, 0, 2, 2, 0x44, 0x01, 0, 0x3B];
        var bmp = new byte[70];
        "BM"u8.CopyTo(bmp);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), 70);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), 4);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), -4);
        var mp4 = Box("ftyp", 8).Concat(Box("mdat", 300)).Concat(Box("moov", 40)).ToArray();
        Encoding.ASCII.GetBytes("isom").CopyTo(mp4, 8);
        var samples = new (byte[] File, string Ext, string Category)[]
        {
            (pdf, ".pdf", "Documents"), (gif, ".gif", "Photos"), (bmp, ".bmp", "Photos"), (mp4, ".mp4", "Videos"),
            (Riff("AVI ", 100), ".avi", "Videos"), (Riff("WAVE", 100), ".wav", "Audio"), (Mp3(6), ".mp3", "Audio"),
            (Zip("[Content_Types].xml", "word/document.xml"), ".docx", "Documents"), (Zip("a.txt", "b.txt"), ".zip", "Archives"),
            (SevenZip(20), ".7z", "Archives"), (Samples.Odt("x"), ".odt", "Documents"),
        };
        foreach (var (file, ext, category) in samples)
        {
            // The file sits at 512 in a source, with other bytes after it.
            var source = new byte[512 + file.Length + 700];
            new Random(1).NextBytes(source);
            file.CopyTo(source, 512);
            Assert.True(MediaCarver.LooksLikeStart(source.AsSpan(512, 12)), ext);
            var m = MediaCarver.Probe(new MemoryStream(source), 512, source.Length);
            Assert.Equal((512L, (long)file.Length, ext, category), (m?.Offset ?? 0, m?.Length ?? 0, m?.Extension, m?.Category));
        }
        Assert.Equal("4×4", MediaCarver.Probe(new MemoryStream(bmp), 0, bmp.Length)!.Resolution);
    }

    [Fact]
    public void A_file_cut_off_by_the_end_of_the_source_is_not_carved()
    {
        foreach (var file in new[] { Samples.Png(30, 30), Samples.Jpeg(10, 10, 3000), Samples.Odt("cut"), Riff("WAVE", 400) })
            Assert.Null(MediaCarver.Probe(new MemoryStream(file[..^40]), 0, file.Length - 40));
    }
}
