using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace AldeRex.Tests;

/// <summary>Small files of the kinds the carver knows, built by their formats.</summary>
public static class Samples
{
    public static uint Crc(ReadOnlySpan<byte> data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1));
        }
        return ~c;
    }

    /// <summary>A gray-scale PNG of w×h with a gradient.</summary>
    public static byte[] Png(int w, int h)
    {
        var raw = new byte[(w + 1) * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++) raw[y * (w + 1) + 1 + x] = (byte)(x * 7 + y * 3);
        using var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
        using var ms = new MemoryStream();
        ms.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; // 8-bit gray
        foreach (var (type, data) in new[] { ("IHDR", ihdr), ("IDAT", z.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            var chunk = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var len = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
            var crc = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(chunk));
            ms.Write(len); ms.Write(chunk); ms.Write(crc);
        }
        return ms.ToArray();
    }

    /// <summary>A baseline JPEG's marker structure (SOI, APP0, DQT, SOF0 w×h, DHT, SOS, scan data, EOI)
    /// with scan bytes that include stuffed FF 00 and a restart marker.</summary>
    public static byte[] Jpeg(int w, int h, int scanBytes)
    {
        using var ms = new MemoryStream();
        void Segment(byte marker, byte[] body)
        {
            ms.Write([0xFF, marker, (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2)]);
            ms.Write(body);
        }
        ms.Write([0xFF, 0xD8]);
        Segment(0xE0, [.. "JFIF"u8, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0]);
        Segment(0xDB, [0, .. Enumerable.Repeat((byte)1, 64)]);
        Segment(0xC0, [8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 1, 1, 0x11, 0]);
        Segment(0xC4, [0, .. new byte[16], ]);
        Segment(0xDA, [1, 1, 0, 0, 63, 0]);
        var rnd = new Random(w * h);
        for (var i = 0; i < scanBytes; i++)
        {
            var b = (byte)rnd.Next(256);
            ms.WriteByte(b);
            if (b == 0xFF) ms.WriteByte(0);
            if (i == scanBytes / 2) ms.Write([0xFF, 0xD3]);
        }
        ms.Write([0xFF, 0xD9]);
        return ms.ToArray();
    }

    /// <summary>An OpenDocument text: the stored "mimetype" entry first, then the content.</summary>
    public static byte[] Odt(string text)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (var m = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
                m.Write("application/vnd.oasis.opendocument.text"u8);
            using (var c = new StreamWriter(zip.CreateEntry("content.xml").Open()))
                c.Write($"<?xml version=\"1.0\"?><office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"><office:body><office:text>{text}</office:text></office:body></office:document-content>");
            using (var c = new StreamWriter(zip.CreateEntry("META-INF/manifest.xml").Open()))
                c.Write("<manifest/>");
        }
        return ms.ToArray();
    }
}
