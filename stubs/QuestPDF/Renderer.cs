using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using QuestPDF.Fluent;
using MColor = MigraDocCore.DocumentObjectModel.Color;
using QColor = QuestPDF.Infrastructure.Color;

namespace QuestPDF;

/// <summary>Lays the element tree out as a MigraDoc document and renders it to PDF.</summary>
internal static class Renderer
{
    private const string Font = "DejaVu Sans";
    /// <summary>Room kept above and below the body for the header and the footer.</summary>
    private const float HeaderRoom = 72, FooterRoom = 28;

    /// <summary>Where content goes: a section, a header or footer (paragraphs and tables), or a
    /// table cell (paragraphs only).</summary>
    private sealed record Target(Func<Paragraph> AddParagraph, Func<Table>? AddTable);

    public static void Save(Fluent.Document document, string path)
    {
        var doc = new MigraDocCore.DocumentObjectModel.Document();
        doc.Styles["Normal"]!.Font.Name = Font;
        foreach (var page in document.Pages)
        {
            var size = page.DefaultStyle.Size ?? 12;
            var section = doc.AddSection();
            var setup = section.PageSetup;
            setup.PageWidth = Unit.FromPoint(page.PageSize.Width);
            setup.PageHeight = Unit.FromPoint(page.PageSize.Height);
            setup.LeftMargin = setup.RightMargin = Unit.FromPoint(page.MarginValue);
            setup.HeaderDistance = setup.FooterDistance = Unit.FromPoint(page.MarginValue);
            setup.TopMargin = Unit.FromPoint(page.MarginValue + (page.HeaderBox.Child is null ? 0 : HeaderRoom));
            setup.BottomMargin = Unit.FromPoint(page.MarginValue + (page.FooterBox.Child is null ? 0 : FooterRoom));
            var width = page.PageSize.Width - 2 * page.MarginValue;
            var header = section.Headers.Primary;
            var footer = section.Footers.Primary;
            Render(page.HeaderBox, new(header.AddParagraph, header.AddTable), width, size);
            Render(page.ContentBox, new(section.AddParagraph, section.AddTable), width, size);
            Render(page.FooterBox, new(footer.AddParagraph, footer.AddTable), width, size);
        }
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
    }

    /// <summary>
    /// Text becomes a paragraph that carries its box's padding, background and border. A column
    /// hands its decoration down to its items (sides and background to all, top to the first,
    /// bottom and border to the last, spacing between them), so long content still breaks across
    /// pages. Rows and tables become borderless tables; inside a table cell, where MigraDoc allows
    /// no table, their items follow one another as paragraphs.
    /// </summary>
    private static void Render(Box box, Target target, float width, float size)
    {
        switch (box.Child)
        {
            case TextSpanDescriptor span:
                Spans(Paragraph(box, target), [span], size);
                break;
            case TextDescriptor text:
                Spans(Paragraph(box, target), text.Spans, size);
                break;
            case ColumnDescriptor column:
                for (var i = 0; i < column.Items.Count; i++)
                {
                    var item = column.Items[i];
                    item.Left += box.Left;
                    item.Right += box.Right;
                    item.Background ??= box.Background;
                    if (i == 0) item.Top += box.Top;
                    if (i < column.Items.Count - 1) item.Bottom += column.SpacingValue;
                    else
                    {
                        item.Bottom += box.Bottom;
                        if (box.BorderBottom > 0) (item.BorderBottom, item.BorderColor) = (box.BorderBottom, box.BorderColor);
                    }
                    Render(item, target, width, size);
                }
                break;
            case RowDescriptor row:
            {
                var rest = width - row.Items.Sum(i => i.Constant ?? 0);
                var shares = row.Items.Sum(i => i.Relative);
                var widths = row.Items.Select(i => i.Constant ?? rest * i.Relative / Math.Max(shares, 1)).ToList();
                Grid(target, widths, [], row.Items.Select(i => i.Box).ToList(), size);
                break;
            }
            case TableDescriptor t:
            {
                var total = t.Columns.Columns.Sum();
                Grid(target, t.Columns.Columns.Select(c => width * c / total).ToList(), t.HeaderCells.Cells, t.BodyCells.Cells, size);
                break;
            }
        }
    }

    /// <summary>A borderless table of these column widths: the header cells as a repeated heading
    /// row, then the body cells row by row.</summary>
    private static void Grid(Target target, List<float> widths, List<Box> head, List<Box> body, float size)
    {
        if (target.AddTable is null)
        {
            foreach (var cell in head.Concat(body)) Render(cell, target, widths.Max(), size);
            return;
        }
        var table = target.AddTable();
        table.LeftPadding = table.RightPadding = Unit.FromPoint(2);
        foreach (var w in widths) table.AddColumn(Unit.FromPoint(w));
        foreach (var (cells, heading) in new[] { (head, true), (body, false) })
            for (var i = 0; i < cells.Count; i += widths.Count)
            {
                var row = table.AddRow();
                row.HeadingFormat = heading;
                for (var k = 0; k < widths.Count && i + k < cells.Count; k++)
                {
                    var cell = row.Cells[k];
                    Render(cells[i + k], new(cell.AddParagraph, null), widths[k] - 4, size);
                }
            }
    }

    private static Paragraph Paragraph(Box box, Target target)
    {
        var p = target.AddParagraph();
        var f = p.Format;
        f.LeftIndent = Unit.FromPoint(box.Left);
        f.RightIndent = Unit.FromPoint(box.Right);
        f.SpaceBefore = Unit.FromPoint(box.Top);
        f.SpaceAfter = Unit.FromPoint(box.Bottom);
        if (box.Center) f.Alignment = ParagraphAlignment.Center;
        if (box.Background is { } bg) f.Shading.Color = C(bg);
        if (box.BorderBottom > 0) { f.Borders.Bottom.Width = Unit.FromPoint(box.BorderBottom); f.Borders.Bottom.Color = C(box.BorderColor ?? default); }
        return p;
    }

    private static void Spans(Paragraph p, IEnumerable<TextSpanDescriptor> spans, float size)
    {
        foreach (var s in spans)
        {
            var t = p.AddFormattedText();
            if (s is TextPageNumberDescriptor) t.AddPageField();
            else t.AddText(s.Text);
            t.Font.Size = Unit.FromPoint(s.Size ?? size);
            t.Bold = s.Bold;
            if (s.Color is { } c) t.Color = C(c);
        }
    }

    private static MColor C(QColor c) => new(c.R, c.G, c.B);
}
