// QuestPDF stand-in (not QuestPDF): lays the tree built by the fluent calls out with PDFsharp-MigraDoc 6.2.4.
// One MigraDoc section per Page call (own page size, so a landscape page stays landscape); the header and
// footer are measured and the body margins pushed past them; boxes (background, border, fixed size) are
// one-cell tables; Row and Table are tables; ShowEntire keeps its paragraphs together; CJK text gets
// zero-width spaces between characters (basic kinsoku) so MigraDoc can break it; page colour and the
// foreground text are drawn per page afterwards with XGraphics; the PDF is saved once to memory.
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using MdDocument = MigraDoc.DocumentObjectModel.Document;
using MdColor = MigraDoc.DocumentObjectModel.Color;

namespace QuestPDF.Rendering;

/// <summary>
/// A place in the layout: outer padding, then a box (background, borders), inner padding, alignment and
/// size, then one content. A call that comes out of that order (a box after inner padding) nests a slot.
/// </summary>
internal sealed class Slot : ITableCellContainer
{
    public float MT, MB, ML, MR, PT, PB, PL, PR;
    public string? Bg;
    public float[] BorderWidths = [0, 0, 0, 0]; // top, bottom, left, right
    public string BorderColor = "#000000";
    public char? AlignH, AlignV;
    public float? W, H, Angle;
    public bool Entire;
    public TextStyle? Style;
    public int Span = 1;
    public object? Content;

    public bool HasBox => Bg != null || BorderWidths.Any(w => w > 0);
    private bool HasInner => PT + PB + PL + PR > 0;

    private Slot Nest()
    {
        var child = new Slot();
        Put(child);
        return child;
    }

    public Slot Pad(float t, float b, float l, float r)
    {
        if (AlignH != null || AlignV != null || Angle != null) return Nest().Pad(t, b, l, r);
        if (HasBox || W != null || H != null) { PT += t; PB += b; PL += l; PR += r; }
        else { MT += t; MB += b; ML += l; MR += r; }
        return this;
    }

    public Slot Box(Action<Slot> set) => HasInner ? Nest().Box(set) : Set(set);
    public Slot Size(Action<Slot> set) => HasInner ? Nest().Size(set) : Set(set);

    public Slot Set(Action<Slot> set)
    {
        set(this);
        return this;
    }

    public void Put(object content)
    {
        if (Content != null) throw new InvalidOperationException("The container already has content.");
        Content = content;
    }
}

internal sealed record SvgContent(string Svg);

internal sealed class MigraDocRenderer
{
    /// <summary>Where a slot goes: left indent and width inside a target of full width Full.</summary>
    private readonly record struct Ctx(double X, double W, double Full, TextStyle Style, char? H);

    private readonly MdDocument _doc = new();
    private readonly Dictionary<Section, PageDescriptor> _sections = [];
    private readonly XGraphics _measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    private double _pending; // vertical space owed to the next element

    private MigraDocRenderer() => Normal(_doc);

    public static byte[] Render(Fluent.Document document)
    {
        FontRegistry.EnsureInstalled();
        lock (document)
        {
            document.Pages.Clear();
            document.Compose(document);
            var renderer = new MigraDocRenderer();
            foreach (var page in document.Pages) renderer.AddSection(page);
            return renderer.Finish();
        }
    }

    private static void Normal(MdDocument doc) => doc.Styles[StyleNames.Normal]!.Font.Name = FontRegistry.Key(null, 400);

    private static Unit Pt(double v) => Unit.FromPoint(v);

    private static Section NewSection(MdDocument doc, PageSize size, double margin, double height)
    {
        var section = doc.AddSection();
        section.PageSetup = doc.DefaultPageSetup.Clone();
        var ps = section.PageSetup;
        ps.Orientation = Orientation.Portrait;
        ps.PageWidth = Pt(size.Width);
        ps.PageHeight = Pt(height);
        ps.LeftMargin = ps.RightMargin = ps.TopMargin = ps.BottomMargin = ps.HeaderDistance = ps.FooterDistance = Pt(margin);
        return section;
    }

    private void AddSection(PageDescriptor page)
    {
        var margin = page.PageMargin;
        var section = NewSection(_doc, page.PageSize, margin, page.PageSize.Height);
        _sections[section] = page;
        var full = page.PageSize.Width - (2 * margin);
        var root = new Ctx(0, full, full, page.Style, null);
        // A section without its own header or footer would repeat the previous section's: give it an empty one.
        section.PageSetup.TopMargin = Pt(margin + Measure(page, page.Head, root));
        EmitAll(page.Head, section.Headers.Primary.Elements, root);
        section.PageSetup.BottomMargin = Pt(margin + Measure(page, page.Foot, root));
        EmitAll(page.Foot, section.Footers.Primary.Elements, root);
        EmitAll(page.Body, section.Elements, root);
    }

    private void EmitAll(Slot slot, DocumentElements target, Ctx c)
    {
        _pending = 0;
        Emit(slot, target, c);
        Flush(target, true);
        if (target.Count == 0) target.AddParagraph().Format.Font.Size = Pt(1);
    }

    /// <summary>Height of a header or footer: laid out alone on a tall page and read back from the layout.</summary>
    private double Measure(PageDescriptor page, Slot slot, Ctx c)
    {
        if (slot.Content == null) return 0;
        var doc = new MdDocument();
        Normal(doc);
        var section = NewSection(doc, page.PageSize, page.PageMargin, 5000);
        section.PageSetup.TopMargin = 0;
        EmitAll(slot, section.Elements, c);
        var renderer = new DocumentRenderer(doc);
        renderer.PrepareDocument();
        return renderer.GetRenderInfoFromPage(1)
            .Select(i => i.LayoutInfo.ContentArea.Y.Point + i.LayoutInfo.ContentArea.Height.Point)
            .DefaultIfEmpty(0).Max();
    }

    private void Emit(Slot s, DocumentElements target, Ctx c)
    {
        if (s.Style != null) c = c with { Style = s.Style.Over(c.Style) };
        _pending += s.MT;
        c = c with { X = c.X + s.ML, W = Math.Max(1, c.W - s.ML - s.MR), H = s.AlignH ?? c.H };
        var start = target.Count;
        if (s.HasBox || s.H != null || (s.W != null && s.Content is not SvgContent)) BoxTable(s, target, c);
        else EmitContent(s.Content, target, c, s.W);
        if (s.Entire) Keep(target, start);
        _pending += s.MB;
    }

    private void EmitContent(object? content, DocumentElements target, Ctx c, float? width = null)
    {
        switch (content)
        {
            case Slot child: Emit(child, target, c); break;
            case TextDescriptor text: Paragraph(text, target, c); break;
            case ColumnDescriptor column: foreach (var item in column.Items) Emit(item, target, c); break;
            case RowDescriptor row: Row(row, target, c); break;
            case TableDescriptor table: Table(table, target, c); break;
            case SvgContent svg: Image(svg.Svg, target, c, Math.Min(width ?? c.W, c.W)); break;
            case LineDescriptor line: Line(line, target, c); break;
        }
    }

    private void BoxTable(Slot s, DocumentElements target, Ctx c)
    {
        var width = Math.Min(s.W ?? c.W, c.W);
        var shift = c.H == 'c' ? (c.W - width) / 2 : c.H == 'r' ? c.W - width : 0;
        var row = NewTable(target, c.X + shift, [width]).AddRow();
        if (s.H is float h)
        {
            row.Height = Pt(h);
            row.HeightRule = RowHeightRule.Exactly;
        }
        FillCell(row.Cells[0], s, width, c, false);
    }

    /// <summary>A cell takes the slot's box; its padding (and, for table cells, its outer padding) goes around the content.</summary>
    private void FillCell(Cell cell, Slot s, double width, Ctx c, bool outerToo)
    {
        if (s.Bg != null) cell.Shading.Color = Md(s.Bg);
        Border[] borders = [cell.Borders.Top, cell.Borders.Bottom, cell.Borders.Left, cell.Borders.Right];
        for (var i = 0; i < 4; i++)
        {
            if (s.BorderWidths[i] <= 0) continue;
            borders[i].Width = Pt(s.BorderWidths[i]);
            borders[i].Color = Md(s.BorderColor);
        }
        cell.VerticalAlignment = s.AlignV switch { 'm' => VerticalAlignment.Center, 'b' => VerticalAlignment.Bottom, _ => VerticalAlignment.Top };
        var o = outerToo ? 1 : 0;
        var left = s.PL + (o * s.ML);
        var right = s.PR + (o * s.MR);
        var style = outerToo && s.Style != null ? s.Style.Over(c.Style) : c.Style;
        var saved = _pending;
        _pending = s.PT + (o * s.MT);
        EmitContent(s.Content, cell.Elements, new Ctx(left, Math.Max(1, width - left - right), width, style, s.AlignH ?? c.H), s.W);
        _pending += s.PB + (o * s.MB);
        Flush(cell.Elements, false);
        _pending = saved;
    }

    private Table NewTable(DocumentElements target, double x, double[] widths)
    {
        Spacer(target);
        var table = target.AddTable();
        table.Borders.Visible = false;
        table.TopPadding = table.BottomPadding = table.LeftPadding = table.RightPadding = 0;
        table.Rows.LeftIndent = Pt(x);
        foreach (var w in widths) table.AddColumn(Pt(w));
        return table;
    }

    private void Row(RowDescriptor r, DocumentElements target, Ctx c)
    {
        var widths = r.Items.Select(i => i.Kind switch { 'c' => i.Size, 'a' => AutoWidth(i.Slot, c), _ => 0d }).ToArray();
        var relative = r.Items.Where(i => i.Kind == 'r').Sum(i => i.Size);
        var rest = Math.Max(0, c.W - widths.Sum());
        for (var i = 0; i < widths.Length; i++)
            if (r.Items[i].Kind == 'r') widths[i] = relative > 0 ? rest * r.Items[i].Size / relative : 0;
        if (widths.Length == 0) return;
        var row = NewTable(target, c.X, widths).AddRow();
        for (var i = 0; i < widths.Length; i++) FillCell(row.Cells[i], r.Items[i].Slot, widths[i], c, true);
    }

    private void Table(TableDescriptor d, DocumentElements target, Ctx c)
    {
        if (d.Columns.Count == 0 || d.HeaderCells.Count + d.Cells.Count == 0) return;
        var rest = Math.Max(0, c.W - d.Columns.Where(x => x.Constant).Sum(x => x.Size));
        var relative = d.Columns.Where(x => !x.Constant).Sum(x => x.Size);
        var widths = d.Columns.Select(x => x.Constant ? x.Size : relative > 0 ? rest * x.Size / relative : 0).ToArray();
        var table = NewTable(target, c.X, widths);
        Cells(table, d.HeaderCells, widths, true, c);
        Cells(table, d.Cells, widths, false, c);
    }

    /// <summary>Cells fill the columns left to right (a span takes several) and wrap to a new row.</summary>
    private void Cells(Table table, List<Slot> cells, double[] widths, bool heading, Ctx c)
    {
        Row? row = null;
        var col = 0;
        foreach (var cell in cells)
        {
            var span = Math.Min(cell.Span, widths.Length);
            if (row == null || col + span > widths.Length)
            {
                row = table.AddRow();
                row.HeadingFormat = heading;
                col = 0;
            }
            var target = row.Cells[col];
            if (span > 1) target.MergeRight = span - 1;
            FillCell(target, cell, widths.Skip(col).Take(span).Sum(), c, true);
            col += span;
            if (col >= widths.Length) row = null;
        }
    }

    private Paragraph NewParagraph(DocumentElements target, Ctx c, TextStyle style)
    {
        var p = target.AddParagraph();
        p.Format.LeftIndent = Pt(c.X);
        p.Format.RightIndent = Pt(Math.Max(0, c.Full - c.X - c.W));
        p.Format.SpaceBefore = Pt(_pending);
        _pending = 0;
        p.Format.Alignment = c.H switch { 'c' => ParagraphAlignment.Center, 'r' => ParagraphAlignment.Right, _ => ParagraphAlignment.Left };
        Font(p.Format.Font, style);
        if (style.Height is float factor)
        {
            p.Format.LineSpacingRule = LineSpacingRule.Exactly;
            p.Format.LineSpacing = Pt((style.Size ?? 12) * factor);
        }
        return p;
    }

    private void Paragraph(TextDescriptor t, DocumentElements target, Ctx c)
    {
        var p = NewParagraph(target, c, t.Runs.Count > 0 ? t.Runs[0].Span.Style.Over(c.Style) : c.Style);
        foreach (var (text, span) in t.Runs)
        {
            var run = p.AddFormattedText();
            Font(run.Font, span.Style.Over(c.Style));
            if (text == null) run.AddPageField();
            else if (text == "\0") run.AddNumPagesField();
            else
            {
                var lines = text.Replace("\r\n", "\n").Split('\n');
                for (var i = 0; i < lines.Length; i++)
                {
                    if (i > 0) run.AddLineBreak();
                    if (lines[i].Length > 0) run.AddText(Breakable(lines[i]));
                }
            }
        }
    }

    private void Line(LineDescriptor line, DocumentElements target, Ctx c)
    {
        var p = NewParagraph(target, c, TextStyle.Default.FontSize(1));
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = Pt(0.1);
        p.Format.Borders.Bottom.Width = Pt(line.Thickness);
        p.Format.Borders.Bottom.Color = Md(line.Color);
    }

    private void Image(string svg, DocumentElements target, Ctx c, double width)
    {
        var (pdf, w, h) = SvgPainter.ToPdf(svg);
        var image = NewParagraph(target, c, c.Style).AddImage("base64:" + Convert.ToBase64String(pdf));
        image.Width = Pt(width);
        image.Height = Pt(width * h / w);
    }

    private void Font(MigraDoc.DocumentObjectModel.Font font, TextStyle style)
    {
        font.Name = FontRegistry.Key(style.Family, style.Weight ?? 400);
        font.Size = Pt(style.Size ?? 12);
        font.Color = Md(style.Color ?? "#000000");
    }

    private double AutoWidth(Slot s, Ctx c)
    {
        var style = s.Style?.Over(c.Style) ?? c.Style;
        var text = s.Content as TextDescriptor;
        // Only text is measured: an AutoItem holding any other content gets a width of just its
        // paddings plus one point, while QuestPDF sizes an auto item to whatever it holds.
        var width = text == null ? 0 : text.Runs.Sum(r => r.Text?.Split('\n').Max(l => _measure.MeasureString(l, XFontOf(r.Span.Style.Over(style))).Width) ?? 0);
        return width + s.ML + s.MR + s.PL + s.PR + 1;
    }

    /// <summary>Elements of a ShowEntire block stay on one page: paragraphs keep together and with the next, table rows with each other.</summary>
    private static void Keep(DocumentElements target, int start)
    {
        for (var i = start; i < target.Count; i++)
        {
            if (target[i] is Paragraph p)
            {
                p.Format.KeepTogether = true;
                if (i < target.Count - 1) p.Format.KeepWithNext = true;
            }
            else if (target[i] is Table t && t.Rows.Count > 1)
            {
                t.Rows[0].KeepWith = t.Rows.Count - 1;
            }
        }
    }

    private void Spacer(DocumentElements target)
    {
        if (_pending <= 0) return;
        var p = target.AddParagraph();
        p.Format.Font.Size = Pt(1);
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = Pt(_pending);
        _pending = 0;
    }

    private void Flush(DocumentElements target, bool asSpacer)
    {
        if (_pending <= 0) return;
        if (!asSpacer && target.Count > 0 && target[target.Count - 1] is Paragraph p)
        {
            p.Format.SpaceAfter = Pt(p.Format.SpaceAfter.Point + _pending);
            _pending = 0;
        }
        Spacer(target);
    }

    private byte[] Finish()
    {
        var renderer = new PdfDocumentRenderer { Document = _doc };
        renderer.RenderDocument();
        var pdf = renderer.PdfDocument;
        Section? section = null;
        for (var i = 0; i < pdf.PageCount; i++)
        {
            section = renderer.DocumentRenderer.GetDocumentObjectsFromPage(i + 1)
                .Select(o => DocumentRelations.GetParentOfType(o, typeof(Section))).OfType<Section>().FirstOrDefault() ?? section;
            if (section != null && _sections.TryGetValue(section, out var page)) Decorate(pdf.Pages[i], page);
        }
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Page colour under the content, and the foreground (a text, rotated about the page centre) over it.</summary>
    private static void Decorate(PdfPage pdfPage, PageDescriptor page)
    {
        var (w, h) = (pdfPage.Width.Point, pdfPage.Height.Point);
        if (page.Color != null)
        {
            using var g = XGraphics.FromPdfPage(pdfPage, XGraphicsPdfPageOptions.Prepend);
            g.DrawRectangle(new XSolidBrush(X(page.Color)), 0, 0, w, h);
        }
        var slot = page.Front;
        var angle = slot.Angle ?? 0;
        while (slot.Content is Slot inner)
        {
            slot = inner;
            angle += slot.Angle ?? 0;
        }
        if (slot.Content is not TextDescriptor text || text.Runs.Count == 0) return;
        var style = text.Runs[0].Span.Style.Over(page.Style);
        using var fg = XGraphics.FromPdfPage(pdfPage, XGraphicsPdfPageOptions.Append);
        fg.RotateAtTransform(angle, new XPoint(w / 2, h / 2));
        // The run texts are joined and drawn in the first span's style, so a current-page field
        // adds nothing (its text is null); QuestPDF lays out foreground content like any other
        // container.
        fg.DrawString(string.Concat(text.Runs.Select(r => r.Text)), XFontOf(style), new XSolidBrush(X(style.Color ?? "#000000")),
            new XPoint(w / 2, h / 2), XStringFormats.Center);
    }

    internal static XFont XFontOf(TextStyle style)
        => new(FontRegistry.Key(style.Family, style.Weight ?? 400), style.Size ?? 12, XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode));

    /// <summary>"#RGB", "#RRGGBB" or "#AARRGGBB", or a few colour names.</summary>
    internal static (byte A, byte R, byte G, byte B) Argb(string color)
    {
        var c = (color.Trim().ToLowerInvariant() switch { "white" => "#ffffff", "black" => "#000000", "red" => "#ff0000", "gray" or "grey" => "#808080", var x => x })
            .TrimStart('#');
        if (c.Length == 3) c = string.Concat(c.Select(ch => $"{ch}{ch}"));
        if (c.Length == 6) c = "ff" + c;
        // A value that does not come to 3, 6 or 8 characters after the '#' (for example "#ARGB" or
        // an unknown colour name) gives opaque black here rather than an error, whereas QuestPDF
        // rejects a colour string it cannot parse.
        var v = c.Length == 8 ? Convert.ToUInt32(c, 16) : 0xff000000;
        return ((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    private static MdColor Md(string color)
    {
        var (a, r, g, b) = Argb(color);
        return new MdColor(a, r, g, b);
    }

    internal static XColor X(string color)
    {
        var (a, r, g, b) = Argb(color);
        return XColor.FromArgb(a, r, g, b);
    }

    private const string NoLineStart = "、。，．,.）)」』】〕〉》］｝!！?？:：;；・ー―…‥ぁぃぅぇぉっゃゅょゎァィゥェォッャュョヮヵヶ々ゝゞヽヾ”’";
    private const string NoLineEnd = "（(「『【〔〈《［｛“‘";

    private static bool Cjk(char ch) => ch is >= '\u2E80' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';

    /// <summary>
    /// MigraDoc breaks lines only at spaces: a zero-width space between CJK characters lets it break
    /// Japanese, except before closing punctuation and small kana and after opening brackets.
    /// </summary>
    internal static string Breakable(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length * 2);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            sb.Append(ch);
            if (i + 1 >= text.Length) break;
            var next = text[i + 1];
            if ((Cjk(ch) || Cjk(next)) && !char.IsWhiteSpace(ch) && !char.IsWhiteSpace(next) && !char.IsHighSurrogate(ch)
                && !NoLineStart.Contains(next) && !NoLineEnd.Contains(ch))
                sb.Append('\u200B');
        }
        return sb.ToString();
    }
}

/// <summary>Page images: the rendered PDF handed to PDFium (PDFtoImage), encoded as PNG.</summary>
internal static class Rasterizer
{
    public static IEnumerable<byte[]> Pages(byte[] pdf, int dpi)
    {
        // Every page is encoded as PNG at quality 100 whatever ImageFormat and
        // ImageCompressionQuality say, since only the DPI reaches this method; QuestPDF encodes in
        // the format and quality that the settings name.
        foreach (var bitmap in PDFtoImage.Conversion.ToImages(pdf, options: new PDFtoImage.RenderOptions(Dpi: dpi)))
        {
            using (bitmap)
            using (var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                yield return data.ToArray();
        }
    }
}
