// QuestPDF stand-in (not QuestPDF): the types of QuestPDF.Infrastructure that RenreTix and FortuneKit.Pdf name.
// Layout and rendering go to PDFsharp-MigraDoc (see Rendering.cs).
namespace QuestPDF.Infrastructure;

/// <summary>A place in the layout. Fluent extensions (QuestPDF.Fluent) decorate it and put content into it.</summary>
public interface IContainer { }

/// <summary>A table cell; ColumnSpan applies to it.</summary>
public interface ITableCellContainer : IContainer { }

/// <summary>Receives the pages of a document (Page extension).</summary>
public interface IDocumentContainer { }

/// <summary>A document that GeneratePdf and GenerateImages can render.</summary>
public interface IDocument { }

/// <summary>Text style; unset values inherit from the enclosing DefaultTextStyle.</summary>
public sealed class TextStyle
{
    internal string? Family { get; private init; }
    internal float? Size { get; private init; }
    internal string? Color { get; private init; }
    internal float? Height { get; private init; }
    internal int? Weight { get; private init; }

    internal static TextStyle Default { get; } = new();

    public TextStyle FontFamily(string family) => new(this) { Family = family };
    public TextStyle FontSize(float size) => new(this) { Size = size };
    public TextStyle FontColor(string color) => new(this) { Color = color };
    public TextStyle LineHeight(float factor) => new(this) { Height = factor };
    internal TextStyle SemiBold() => new(this) { Weight = 600 };
    internal TextStyle Bold() => new(this) { Weight = 700 };

    private TextStyle() { }
    private TextStyle(TextStyle s) { Family = s.Family; Size = s.Size; Color = s.Color; Height = s.Height; Weight = s.Weight; }

    /// <summary>This style's set values over the parent's.</summary>
    internal TextStyle Over(TextStyle parent) => new(parent)
    {
        Family = Family ?? parent.Family, Size = Size ?? parent.Size, Color = Color ?? parent.Color,
        Height = Height ?? parent.Height, Weight = Weight ?? parent.Weight,
    };
}

/// <summary>Page size in points.</summary>
public sealed record PageSize(float Width, float Height)
{
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public enum ImageFormat { Png }

public enum ImageCompressionQuality { High }

/// <summary>Settings of GenerateImages: one image per page at RasterDpi.</summary>
public sealed class ImageGenerationSettings
{
    public int RasterDpi { get; set; } = 150;
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.High;
}
