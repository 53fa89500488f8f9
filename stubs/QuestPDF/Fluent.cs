// QuestPDF stand-in (not QuestPDF): the fluent members that RenreTixPdf and FortuneKit.Pdf call,
// written from those callers. The calls only build a layout tree (Slot and the nodes below); Rendering.cs lays
// it out with PDFsharp-MigraDoc when GeneratePdf or GenerateImages runs.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>A document: the compose action runs each time the document is generated.</summary>
public sealed class Document : IDocument, IDocumentContainer
{
    internal readonly Action<IDocumentContainer> Compose;
    internal List<PageDescriptor> Pages { get; } = [];

    private Document(Action<IDocumentContainer> compose) => Compose = compose;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);
}

/// <summary>One page set: its content flows over as many pages as it needs, each with the header and footer.</summary>
public sealed class PageDescriptor
{
    internal PageSize PageSize = Helpers.PageSizes.A4;
    internal float PageMargin;
    internal string? Color;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Slot Head = new(), Body = new(), Foot = new(), Front = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => PageMargin = value;
    public void PageColor(string color) => Color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
    public IContainer Header() => Head;
    public IContainer Content() => Body;
    public IContainer Footer() => Foot;
    /// <summary>Drawn over every page of the set; the stand-in draws a (rotated) text centred on the page.</summary>
    public IContainer Foreground() => Front;
}

public sealed class ColumnDescriptor
{
    internal readonly List<Slot> Items = [];

    public IContainer Item()
    {
        var slot = new Slot();
        Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly List<(char Kind, float Size, Slot Slot)> Items = [];

    private IContainer Add(char kind, float size)
    {
        var slot = new Slot();
        Items.Add((kind, size, slot));
        return slot;
    }

    public IContainer RelativeItem() => Add('r', 1);
    public IContainer ConstantItem(float size) => Add('c', size);
    public IContainer AutoItem() => Add('a', 0);
}

public sealed class TableDescriptor
{
    internal readonly List<(bool Constant, float Size)> Columns = [];
    internal readonly List<Slot> HeaderCells = [], Cells = [];

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Columns));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(HeaderCells));

    /// <summary>The next cell; cells fill the columns left to right and wrap to a new row.</summary>
    public ITableCellContainer Cell()
    {
        var slot = new Slot();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<(bool Constant, float Size)> _columns;
    internal TableColumnsDefinitionDescriptor(List<(bool, float)> columns) => _columns = columns;

    public void ConstantColumn(float width) => _columns.Add((true, width));
    public void RelativeColumn(float size = 1) => _columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;
    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public ITableCellContainer Cell()
    {
        var slot = new Slot();
        _cells.Add(slot);
        return slot;
    }
}

/// <summary>A run of text; the style calls return the same descriptor.</summary>
public class TextSpanDescriptor
{
    internal TextStyle Style = TextStyle.Default;

    public TextSpanDescriptor FontSize(float size) { Style = Style.FontSize(size); return this; }
    public TextSpanDescriptor FontColor(string color) { Style = Style.FontColor(color); return this; }
    public TextSpanDescriptor LineHeight(float factor) { Style = Style.LineHeight(factor); return this; }
    public TextSpanDescriptor SemiBold() { Style = Style.SemiBold(); return this; }
    public TextSpanDescriptor Bold() { Style = Style.Bold(); return this; }
}

/// <summary>A paragraph built from spans, including the page-number fields.</summary>
public sealed class TextDescriptor
{
    internal readonly List<(string? Text, TextSpanDescriptor Span)> Runs = [];

    private TextSpanDescriptor Add(string? text)
    {
        var span = new TextSpanDescriptor();
        Runs.Add((text, span));
        return span;
    }

    public TextSpanDescriptor Span(string text) => Add(text ?? "");
    public TextSpanDescriptor CurrentPageNumber() => Add(null);
    /// <summary>
    /// The total-pages field is stored as the text "\0" and the current page as null, so Span("\0")
    /// also prints the total page count in this stub, whereas QuestPDF prints span text as given.
    /// </summary>
    public TextSpanDescriptor TotalPages() => Add("\0");
}

public sealed class LineDescriptor
{
    internal readonly float Thickness;
    internal string Color = "#000000";
    internal LineDescriptor(float thickness) => Thickness = thickness;

    public LineDescriptor LineColor(string color) { Color = color; return this; }
}

public static class ContainerExtensions
{
    private static Slot S(IContainer c) => (Slot)c;

    public static IContainer PaddingTop(this IContainer c, float v) => S(c).Pad(v, 0, 0, 0);
    public static IContainer PaddingBottom(this IContainer c, float v) => S(c).Pad(0, v, 0, 0);
    public static IContainer PaddingLeft(this IContainer c, float v) => S(c).Pad(0, 0, v, 0);
    public static IContainer Padding(this IContainer c, float v) => S(c).Pad(v, v, v, v);
    public static IContainer Background(this IContainer c, string color) => S(c).Box(s => s.Bg = color);
    public static IContainer Border(this IContainer c, float width) => S(c).Box(s => s.BorderWidths = [width, width, width, width]);
    public static IContainer BorderBottom(this IContainer c, float width) => S(c).Box(s => s.BorderWidths[1] = width);
    public static IContainer BorderColor(this IContainer c, string color) => S(c).Set(s => s.BorderColor = color);
    public static IContainer AlignCenter(this IContainer c) => S(c).Set(s => s.AlignH = 'c');
    public static IContainer AlignRight(this IContainer c) => S(c).Set(s => s.AlignH = 'r');
    public static IContainer AlignMiddle(this IContainer c) => S(c).Set(s => s.AlignV = 'm');
    public static IContainer AlignBottom(this IContainer c) => S(c).Set(s => s.AlignV = 'b');
    public static IContainer Width(this IContainer c, float v) => S(c).Size(s => s.W = v);
    public static IContainer Height(this IContainer c, float v) => S(c).Size(s => s.H = v);
    /// <summary>
    /// Only the foreground is turned in this stub: Decorate adds up the angles of the nested
    /// foreground slots and rotates its text, and Emit never reads Angle, so a rotation anywhere
    /// else is stored and has no effect; QuestPDF rotates whatever content it wraps.
    /// </summary>
    public static IContainer Rotate(this IContainer c, float degrees) => S(c).Set(s => s.Angle = degrees);
    /// <summary>Keeps the content on one page (moves it whole to the next page rather than splitting it).</summary>
    public static IContainer ShowEntire(this IContainer c) => S(c).Set(s => s.Entire = true);
    public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> handler)
        => S(c).Set(s => s.Style = handler(s.Style ?? TextStyle.Default));
    public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint columns) { ((Slot)c).Span = (int)Math.Max(1, columns); return c; }

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static void Column(this IContainer c, Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); S(c).Put(d); handler(d); }
    public static void Row(this IContainer c, Action<RowDescriptor> handler) { var d = new RowDescriptor(); S(c).Put(d); handler(d); }
    public static void Table(this IContainer c, Action<TableDescriptor> handler) { var d = new TableDescriptor(); S(c).Put(d); handler(d); }
    public static void Svg(this IContainer c, string svg) => S(c).Put(new SvgContent(svg));
    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) { var d = new LineDescriptor(thickness); S(c).Put(d); return d; }

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var d = new TextDescriptor();
        S(c).Put(d);
        return d.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var d = new TextDescriptor();
        S(c).Put(d);
        handler(d);
    }
}

public static class DocumentExtensions
{
    public static IDocumentContainer Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        ((Document)container).Pages.Add(page);
        handler(page);
        return container;
    }

    /// <summary>Renders the document and writes the PDF file (created or overwritten).</summary>
    public static void GeneratePdf(this IDocument document, string filePath)
        => File.WriteAllBytes(filePath, MigraDocRenderer.Render((Document)document));

    /// <summary>One image per page (PNG, at settings.RasterDpi), rendered from the PDF by PDFium.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
        => Rasterizer.Pages(MigraDocRenderer.Render((Document)document), settings.RasterDpi);
}
