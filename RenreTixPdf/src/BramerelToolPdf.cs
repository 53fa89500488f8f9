/*
 * Shared layout helpers for tool PDFs. CreateContext registers the bundled fonts and picks the
 * profile and theme. Header and Body draw ruled table cells in the context palette, Closing adds a
 * final page with the disclaimer, and CountPages reads a written PDF back to count its pages.
 * Callers build the context first, because every page and cell takes its palette and font from it.
 */
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

/// <summary>
/// 断易ツール（暦など）の共通PDF部品。セクション見出し・ページ番号フッター・体験版ウォーターマークを
/// 鑑定本体と共有し、本文フォントはシッポリ明朝へ統一する。
/// </summary>
internal static class BramerelToolPdf
{
    /// <summary>
    /// The three bundled files are registered under this one family name, so the three weights are
    /// chosen by style rather than by file.
    /// </summary>
    public const string FontName = "BramerelMincho";
    public static readonly string[] BundledFontFiles = new[] { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };

    /// <summary>断易の標準の鑑定者表記。</summary>
    public static readonly PractitionerProfile DefaultProfile = new(
        Brand: "断易プロ鑑定",
        ContactLine: "",
        LicenseLine: "",
        AccentColorHex: "#1F2A30",
        SealText: "断",
        Disclaimer: "本鑑定は伝統技法に基づく参考情報であり、医療・法律・投資等の専門判断の代替ではありません。");

    /// <summary>
    /// A null profile falls back to DefaultProfile, and the theme id goes through the premium
    /// resolver so that premium ids also work for tool reports.
    /// </summary>
    public static PdfReportContext CreateContext(PractitionerProfile? profile, bool isTrial, string? designThemeId)
    {
        // 本文・見出し・フッターを同梱のシッポリ明朝へ統一する。
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // デザインテーマはプレミアム限定テーマを含めて解決する。
        return new PdfReportContext(profile ?? DefaultProfile, isTrial, FontName,
            BramerelPremiumDesignThemes.Resolve(designThemeId), "体験版　SAMPLE", "【体験版・SAMPLE】 ");
    }

    /// <summary>生成したPDFのページ数を数える（見つからなければ1）。</summary>
    public static int CountPages(string pdfPath)
    {
        // Latin1 maps each byte to exactly one char, so binary stream data can be scanned as text
        // without decoding errors.
        var text = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath));
        var count = PageObjectPattern.Matches(text).Count;
        return count > 0 ? count : 1;
    }

    /// <summary>
    /// The \b keeps "/Type /Pages" from matching; for example, a file with two page objects and one
    /// page tree counts 2, and a count of zero is reported as 1.
    /// </summary>
    private static readonly Regex PageObjectPattern = new(@"/Type\s*/Page\b", RegexOptions.Compiled);

    /// <summary>罫線表の見出しセル。</summary>
    public static void Header(IContainer cell, PdfPalette p, string text, bool center = false, float size = 8.6f)
    {
        // Heading cells are always white text on Navy with 3.5 points of padding; center only
        // changes the alignment.
        var box = cell.Background(p.Navy).Padding(3.5f);
        (center ? box.AlignCenter() : box).Text(text).FontSize(size).SemiBold().FontColor(Colors.White);
    }

    public static void Body(IContainer cell, PdfPalette p, string background, string text, float size = 8.4f, bool center = false, bool bold = false, string? color = null, float pad = 3f)
    {
        // Every body cell gets a 0.6-point bottom rule in the Line colour, and the caller passes
        // the background so rows can alternate.
        var box = cell.Background(background).BorderBottom(0.6f).BorderColor(p.Line).Padding(pad);
        var txt = (center ? box.AlignCenter() : box).Text(text).FontSize(size);
        // Without a colour, the text keeps the inherited default colour.
        if (color != null)
        {
            txt = txt.FontColor(color);
        }
        if (bold)
        {
            txt.Bold();
        }
    }

    /// <summary>
    /// Digits are formatted with the invariant culture, so the output does not depend on the
    /// machine's current culture.
    /// </summary>
    public static string Num(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Parts are not zero-padded; for example, 5 March 2026 becomes "2026年3月5日".
    /// </summary>
    public static string Ymd(DateOnly d) => $"{d.Year}年{d.Month}月{d.Day}日";

    /// <summary>
    /// 断易ツールPDFの閉頁。見出し・本文・免責事項を組む。
    /// </summary>
    public static void Closing(IDocumentContainer container, PdfReportContext ctx, string title, string body)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title);
                column.Item().PaddingTop(12).Text(body).FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // A fixed notice against reproduction is always appended on a new line after the
                // profile's disclaimer.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
