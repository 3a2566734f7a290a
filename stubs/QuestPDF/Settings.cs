// Stand-in for the QuestPDF package (not served here), with only the namespaces and members the
// ransomware report calls. The fluent calls build a small tree of elements, and GeneratePdf lays it
// out with MigraDocCore over PdfSharpCore: A4 pages with margins and a default text size, a header,
// content and footer, columns, rows, tables with relative columns and a header row, text with size,
// bold, colour, spans and the page number, padding, background and a bottom border. Text is set in
// DejaVu Sans (Debian's fonts-dejavu-core), which covers the report's Cyrillic.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public readonly struct Color(byte r, byte g, byte b)
    {
        public byte R => r;
        public byte G => g;
        public byte B => b;

        /// <summary>"#rrggbb" or "rrggbb".</summary>
        public static Color FromHex(string hex)
        {
            var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return new Color((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }

    public sealed record PageSize(float Width, float Height);

    public sealed class TextStyle
    {
        internal float? Size { get; init; }
    }

    public interface IDocument { }
    public interface IDocumentContainer { }
    public interface IContainer { }
}

namespace QuestPDF.Helpers
{
    using QuestPDF.Infrastructure;

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }

    public static class Colors
    {
        public static Color White { get; } = Color.FromHex("#ffffff");

        public static class Grey
        {
            public static Color Lighten2 { get; } = Color.FromHex("#e0e0e0");
            public static Color Darken1 { get; } = Color.FromHex("#757575");
        }
    }
}
