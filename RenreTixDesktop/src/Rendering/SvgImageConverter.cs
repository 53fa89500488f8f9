/*
 * Shows the charts the shell view model draws as SVG text (BramerelChartSvgBuilder) in a WPF Image.
 * It reads the subset those charts use (rect, line, circle, path, polygon and text at the top level,
 * with fill, stroke, stroke-width, stroke-dasharray, font-size, font-weight and text-anchor) and
 * paints it into a DrawingImage whose size is the SVG's own coordinate space. Empty text gives no
 * image.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace RenreTix.Desktop.Rendering;

public sealed class SvgImageConverter : IValueConverter
{
    public static readonly SvgImageConverter Instance = new();

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string svg && !string.IsNullOrWhiteSpace(svg) ? Render(svg) : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public static DrawingImage? Render(string svg)
    {
        XElement root;
        try { root = XElement.Parse(svg); }
        catch (XmlException) { return null; }

        var typeface = new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var bold = new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            foreach (var e in root.Elements())
            {
                double N(string name) => double.TryParse((string?)e.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
                // SVG fills shapes black unless told otherwise; lines have no fill.
                var fill = Paint((string?)e.Attribute("fill") ?? "#000000");
                var stroke = Paint((string?)e.Attribute("stroke"));
                Pen? pen = null;
                if (stroke is not null)
                {
                    var width = e.Attribute("stroke-width") is null ? 1 : N("stroke-width");
                    pen = new Pen(stroke, width);
                    // WPF dashes are measured in pen widths, SVG dashes in user units.
                    if ((string?)e.Attribute("stroke-dasharray") is { } dash && width > 0)
                        pen.DashStyle = new DashStyle(dash.Split(' ', ',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(d => double.Parse(d, CultureInfo.InvariantCulture) / width), 0);
                }

                switch (e.Name.LocalName)
                {
                    case "rect":
                        dc.DrawRectangle(fill, pen, new Rect(N("x"), N("y"), N("width"), N("height")));
                        break;
                    case "line":
                        if (pen is not null) dc.DrawLine(pen, new Point(N("x1"), N("y1")), new Point(N("x2"), N("y2")));
                        break;
                    case "circle":
                        dc.DrawEllipse(fill, pen, new Point(N("cx"), N("cy")), N("r"), N("r"));
                        break;
                    case "path":
                        dc.DrawGeometry(fill, pen, Geometry.Parse((string?)e.Attribute("d") ?? ""));
                        break;
                    case "polygon":
                        dc.DrawGeometry(fill, pen, Geometry.Parse("M " + ((string?)e.Attribute("points") ?? "") + " Z"));
                        break;
                    case "text":
                        var size = e.Attribute("font-size") is null ? 16 : N("font-size");
                        var text = new FormattedText(e.Value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                            (string?)e.Attribute("font-weight") == "bold" ? bold : typeface, size, fill ?? Brushes.Black, 1.0);
                        // The SVG y is the baseline; text-anchor moves the start by the text's width.
                        var x = N("x") - ((string?)e.Attribute("text-anchor") switch
                        {
                            "middle" => text.Width / 2,
                            "end" => text.Width,
                            _ => 0,
                        });
                        dc.DrawText(text, new Point(x, N("y") - text.Baseline));
                        break;
                }
            }
        }
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private static Brush? Paint(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "none") return null;
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
        catch (FormatException) { return null; }
    }
}
