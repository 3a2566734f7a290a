using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>A container: the spacing and decoration set on it, and the one element it holds.</summary>
internal sealed class Box : IContainer
{
    public Color? Background;
    public float Left, Top, Right, Bottom, BorderBottom;
    public Color? BorderColor;
    public bool Center;
    public object? Child;
}

public sealed class Document : IDocument, IDocumentContainer
{
    internal List<PageDescriptor> Pages { get; } = [];

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var d = new Document();
        handler(d);
        return d;
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = Helpers.PageSizes.A4;
    internal float MarginValue;
    internal TextStyle DefaultStyle = new();
    internal readonly Box HeaderBox = new(), ContentBox = new(), FooterBox = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => MarginValue = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => DefaultStyle = handler(DefaultStyle);
    public IContainer Header() => HeaderBox;
    public IContainer Content() => ContentBox;
    public IContainer Footer() => FooterBox;
}

public sealed class ColumnDescriptor
{
    internal readonly List<Box> Items = [];
    internal float SpacingValue;

    public void Spacing(float value) => SpacingValue = value;

    public IContainer Item()
    {
        var b = new Box();
        Items.Add(b);
        return b;
    }
}

public sealed class RowDescriptor
{
    internal readonly List<(float? Constant, float Relative, Box Box)> Items = [];

    public IContainer ConstantItem(float size) => Add(size, 0);
    public IContainer RelativeItem(float size = 1) => Add(null, size);

    private Box Add(float? constant, float relative)
    {
        var b = new Box();
        Items.Add((constant, relative, b));
        return b;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<float> Columns = [];
    public void RelativeColumn(float size = 1) => Columns.Add(size);
}

public sealed class TableCellDescriptor
{
    internal readonly List<Box> Cells = [];

    public IContainer Cell()
    {
        var b = new Box();
        Cells.Add(b);
        return b;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableColumnsDefinitionDescriptor Columns = new();
    internal readonly TableCellDescriptor HeaderCells = new();
    internal readonly TableCellDescriptor BodyCells = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
    public IContainer Cell() => BodyCells.Cell();
}

public class TextSpanDescriptor
{
    internal string Text = "";
    internal float? Size;
    internal bool Bold;
    internal Color? Color;
}

/// <summary>A paragraph of one text.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor;

/// <summary>The number of the page it stands on.</summary>
public sealed class TextPageNumberDescriptor : TextSpanDescriptor;

/// <summary>A paragraph of several spans.</summary>
public sealed class TextDescriptor
{
    internal readonly List<TextSpanDescriptor> Spans = [];

    public TextSpanDescriptor Span(string text)
    {
        var s = new TextSpanDescriptor { Text = text };
        Spans.Add(s);
        return s;
    }

    public TextPageNumberDescriptor CurrentPageNumber()
    {
        var s = new TextPageNumberDescriptor();
        Spans.Add(s);
        return s;
    }
}

public static class DocumentContainerExtensions
{
    public static IDocumentContainer Page(this IDocumentContainer c, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)c).Pages.Add(page);
        return c;
    }
}

public static class ElementExtensions
{
    private static Box B(IContainer c) => (Box)c;

    public static IContainer AlignCenter(this IContainer c) { B(c).Center = true; return c; }
    public static IContainer Background(this IContainer c, Color color) { B(c).Background = color; return c; }
    public static IContainer BorderBottom(this IContainer c, float v) { B(c).BorderBottom = v; return c; }
    public static IContainer BorderColor(this IContainer c, Color color) { B(c).BorderColor = color; return c; }
    public static IContainer Padding(this IContainer c, float v) { var b = B(c); b.Left += v; b.Top += v; b.Right += v; b.Bottom += v; return c; }
    public static IContainer PaddingLeft(this IContainer c, float v) { B(c).Left += v; return c; }
    public static IContainer PaddingTop(this IContainer c, float v) { B(c).Top += v; return c; }
    public static IContainer PaddingVertical(this IContainer c, float v) { B(c).Top += v; B(c).Bottom += v; return c; }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => handler(Set(c, new ColumnDescriptor()));
    public static void Row(this IContainer c, Action<RowDescriptor> handler) => handler(Set(c, new RowDescriptor()));
    public static void Table(this IContainer c, Action<TableDescriptor> handler) => handler(Set(c, new TableDescriptor()));
    public static TextBlockDescriptor Text(this IContainer c, string text) => Set(c, new TextBlockDescriptor { Text = text });
    public static void Text(this IContainer c, Action<TextDescriptor> content) => content(Set(c, new TextDescriptor()));

    private static T Set<T>(IContainer c, T child) where T : class
    {
        B(c).Child = child;
        return child;
    }
}

public static class TextSpanDescriptorExtensions
{
    public static T FontSize<T>(this T d, float v) where T : TextSpanDescriptor { d.Size = v; return d; }
    public static T FontColor<T>(this T d, Color color) where T : TextSpanDescriptor { d.Color = color; return d; }
    public static T Bold<T>(this T d) where T : TextSpanDescriptor { d.Bold = true; return d; }
    /// <summary>The font has no semibold face, so this sets bold.</summary>
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor { d.Bold = true; return d; }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle s, float v) => new() { Size = v };
}

public static class GenerateExtensions
{
    public static void GeneratePdf(this IDocument document, string filePath) => Renderer.Save((Document)document, filePath);
}
