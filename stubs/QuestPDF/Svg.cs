// QuestPDF stand-in (not QuestPDF): a small SVG painter for the app's own charts. It draws svg/g, rect, line,
// circle, polygon, polyline, path (M/L/H/V/Z) and text (font-size, fill, text-anchor, font-weight) with
// fill, stroke, stroke-width and stroke-dasharray onto a one-page PDF (XGraphics), which MigraDoc embeds as
// a vector image, so its text stays text.
using System.Globalization;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendering;

/// <summary>
/// Only a trailing p or x is trimmed, so px values parse, but a pt, em or % suffix makes
/// double.Parse throw a FormatException, where SVG accepts those units.
/// </summary>
internal static class SvgPainter
{
    private static readonly string[] Inherited = ["fill", "stroke", "stroke-width", "stroke-dasharray", "font-size", "font-weight", "font-family", "text-anchor"];

    /// <summary>The SVG as a one-page PDF of the viewBox's size in points.</summary>
    public static (byte[] Pdf, double Width, double Height) ToPdf(string svg)
    {
        var root = XElement.Parse(svg);
        var box = (string?)root.Attribute("viewBox") is { } vb
            ? vb.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray()
            : [0, 0, Num((string?)root.Attribute("width") ?? "300"), Num((string?)root.Attribute("height") ?? "150")];
        var (w, h) = (Math.Max(1, box[2]), Math.Max(1, box[3]));
        var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(w);
        page.Height = XUnit.FromPoint(h);
        using (var g = XGraphics.FromPdfPage(page))
        {
            g.TranslateTransform(-box[0], -box[1]);
            Draw(g, root, new Dictionary<string, string> { ["fill"] = "#000000" });
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return (ms.ToArray(), w, h);
    }

    private static double Num(string s) => double.Parse(s.Trim().TrimEnd('x', 'p'), CultureInfo.InvariantCulture);

    private static void Draw(XGraphics g, XElement e, Dictionary<string, string> parent)
    {
        var a = new Dictionary<string, string>(parent);
        foreach (var name in Inherited)
            if ((string?)e.Attribute(name) is { } v) a[name] = v;
        foreach (var decl in ((string?)e.Attribute("style") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = decl.Split(':', 2);
            if (kv.Length == 2) a[kv[0].Trim()] = kv[1].Trim();
        }
        double N(string name) => (string?)e.Attribute(name) is { } v ? Num(v) : 0;
        var pen = Pen(a);
        var brush = a["fill"] is "none" or "transparent" ? null : new XSolidBrush(MigraDocRenderer.X(a["fill"]));
        // Elements not named here, such as ellipse, use or image, are skipped with all their
        // children, where SVG would draw them.
        switch (e.Name.LocalName)
        {
            case "svg" or "g":
                foreach (var child in e.Elements()) Draw(g, child, a);
                break;
            case "rect":
                if (N("width") > 0 && N("height") > 0) g.DrawRectangle(pen, brush, N("x"), N("y"), N("width"), N("height"));
                break;
            case "circle":
                g.DrawEllipse(pen, brush, N("cx") - N("r"), N("cy") - N("r"), 2 * N("r"), 2 * N("r"));
                break;
            case "line":
                if (pen != null) g.DrawLine(pen, N("x1"), N("y1"), N("x2"), N("y2"));
                break;
            case "polygon" or "polyline":
                var nums = ((string?)e.Attribute("points") ?? "").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
                var points = Enumerable.Range(0, nums.Length / 2).Select(i => new XPoint(nums[2 * i], nums[(2 * i) + 1])).ToArray();
                if (points.Length < 2) break;
                if (e.Name.LocalName == "polygon") g.DrawPolygon(pen, brush, points, XFillMode.Winding);
                else if (pen != null) g.DrawLines(pen, points);
                break;
            case "path":
                g.DrawPath(pen, brush, Path((string?)e.Attribute("d") ?? ""));
                break;
            case "text":
                var style = TextStyle.Default.FontFamily(a.GetValueOrDefault("font-family", "sans-serif"))
                    .FontSize((float)(a.TryGetValue("font-size", out var fs) ? Num(fs) : 16));
                if (a.GetValueOrDefault("font-weight") is "bold" or "600" or "700" or "800" or "900") style = style.Bold();
                var format = a.GetValueOrDefault("text-anchor") switch
                {
                    "middle" => XStringFormats.BaseLineCenter,
                    "end" => XStringFormats.BaseLineRight,
                    _ => XStringFormats.BaseLineLeft,
                };
                // e.Value joins the text of every child tspan into one string drawn at this
                // element's x and y, so tspan positions and styles are lost.
                if (brush != null && e.Value.Length > 0)
                    g.DrawString(e.Value, MigraDocRenderer.XFontOf(style), brush, new XPoint(N("x"), N("y")), format);
                break;
        }
    }

    private static XPen? Pen(Dictionary<string, string> a)
    {
        if (!a.TryGetValue("stroke", out var stroke) || stroke is "none" or "transparent") return null;
        var width = a.TryGetValue("stroke-width", out var sw) ? Num(sw) : 1;
        var pen = new XPen(MigraDocRenderer.X(stroke), width);
        if (a.TryGetValue("stroke-dasharray", out var dash) && dash != "none")
        {
            pen.DashStyle = XDashStyle.Custom;
            pen.DashPattern = dash.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(d => Num(d) / width).ToArray();
        }
        return pen;
    }

    /// <summary>Straight-line path data: M, L, H, V, Z and their relative forms.</summary>
    private static XGraphicsPath Path(string d)
    {
        var path = new XGraphicsPath();
        // Arc and curve letters (A, C, Q, S, T) are not matched, so their numbers run on under the
        // previous command as straight segments, where SVG draws curves.
        var tokens = System.Text.RegularExpressions.Regex.Matches(d, @"[MmLlHhVvZz]|-?[\d.]+(?:e-?\d+)?").Select(m => m.Value).ToList();
        var (cur, start) = (new XPoint(), new XPoint());
        var cmd = 'M';
        for (var i = 0; i < tokens.Count;)
        {
            if (char.IsLetter(tokens[i][0])) cmd = tokens[i++][0];
            if (cmd is 'Z' or 'z')
            {
                path.CloseFigure();
                cur = start;
                cmd = 'L';
                continue;
            }
            double Next() => i < tokens.Count ? Num(tokens[i++]) : 0;
            var rel = char.IsLower(cmd);
            var next = char.ToUpperInvariant(cmd) switch
            {
                'H' => new XPoint((rel ? cur.X : 0) + Next(), cur.Y),
                'V' => new XPoint(cur.X, (rel ? cur.Y : 0) + Next()),
                _ => new XPoint((rel ? cur.X : 0) + Next(), (rel ? cur.Y : 0) + Next()),
            };
            if (cmd is 'M' or 'm')
            {
                path.StartFigure();
                start = next;
                cmd = rel ? 'l' : 'L';
            }
            else
            {
                path.AddLine(cur, next);
            }
            cur = next;
        }
        return path;
    }
}
