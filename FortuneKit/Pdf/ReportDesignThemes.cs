/*
 * Defines the palette and theme records and the built-in theme list. All holds only Classic, so
 * Resolve returns Classic for every id. Ids are compared ordinally and ignore case, and a null or
 * unmatched id also falls back to Classic. Classic has an empty Tagline and a white page colour.
 */
namespace FortuneKit.Pdf;

/// <summary>鑑定書の配色（藍・金・臙脂・罫線・和紙・墨・薄墨）。値は "#RRGGBB"。</summary>
public sealed record PdfPalette(string Navy, string Gold, string Enji, string Line, string Washi, string Ink, string SubInk);

/// <summary>鑑定書のデザインテーマ。Tagline は表紙の添え書き（空なら出さない）、PageColor は紙の色。</summary>
public sealed record ReportDesignTheme(string Id, string DisplayName, PdfPalette Palette, string Tagline, string PageColor, bool Premium = false);

/// <summary>組み込みのデザインテーマ。</summary>
public static class ReportDesignThemes
{
    public static ReportDesignTheme Classic { get; } = new(
        "classic", "藍と金（既定）",
        new PdfPalette("#1F2A44", "#B08D3C", "#8B2E2E", "#D9D3C4", "#F6F1E6", "#1A1A1A", "#5B5B5B"),
        "", "#FFFFFF");

    public static IReadOnlyList<ReportDesignTheme> All { get; } = [Classic];

    /// <summary>id（大文字小文字を問わない）のテーマ。null や未知の id は既定テーマ。</summary>
    public static ReportDesignTheme Resolve(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Classic;
}
