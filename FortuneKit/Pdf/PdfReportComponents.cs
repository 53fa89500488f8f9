using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

/// <summary>鑑定書 PDF の共通部品：ページ設定、見出し、フッター、表の行、表紙、鑑定文の切り分け、ファイル名。</summary>
public static class PdfReportComponents
{
    /// <summary>表紙の文言。</summary>
    public sealed record ClassicCoverContent(string TitleMain, string TitleSub, string SealChar, string FormLabel, string Credo);

    /// <summary>A4 縦・余白・紙の色・本文フォント。体験版では各ページに透かし文字を斜めに重ねる。</summary>
    public static void ConfigurePage(PageDescriptor page, PdfReportContext ctx)
    {
        page.Size(PageSizes.A4);
        page.Margin(40);
        page.PageColor(ctx.Design.PageColor);
        page.DefaultTextStyle(x => x.FontFamily(ctx.FontName).FontSize(10).FontColor(ctx.Palette.Ink));
        if (ctx.IsTrial)
        {
            page.Foreground().AlignCenter().AlignMiddle().Rotate(-35)
                .Text(ctx.TrialWatermark).FontSize(60).SemiBold().FontColor("#30" + ctx.Palette.Enji.TrimStart('#'));
        }
    }

    /// <summary>罫線の下に、鑑定者の表記（体験版は注記を前置）とページ番号「n / 総数」。</summary>
    public static void AddFooter(PageDescriptor page, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        var profile = ctx.Profile;
        var line = string.Join("　", new[] { profile.Brand, profile.ContactLine, profile.LicenseLine }.Where(s => !string.IsNullOrWhiteSpace(s)));
        page.Footer().Column(column =>
        {
            column.Item().LineHorizontal(0.5f).LineColor(p.Line);
            column.Item().PaddingTop(3).DefaultTextStyle(x => x.FontSize(7.5f).FontColor(p.SubInk)).Row(row =>
            {
                row.RelativeItem().Text((ctx.IsTrial ? ctx.TrialNoteText : "") + line);
                row.ConstantItem(60).AlignRight().Text(t =>
                {
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        });
    }

    /// <summary>章の見出し（藍の太字）と副題、金の罫線。</summary>
    public static void AddHeading(ColumnDescriptor column, PdfReportContext ctx, string title, string? subtitle = null)
    {
        var p = ctx.Palette;
        column.Item().Text(title).FontSize(16).Bold().FontColor(p.Navy);
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            column.Item().PaddingTop(2).Text(subtitle).FontSize(9.5f).FontColor(p.SubInk);
        }
        column.Item().PaddingTop(5).PaddingBottom(2).LineHorizontal(1f).LineColor(p.Gold);
    }

    /// <summary>節の見出し（下罫付き）。</summary>
    public static void SectionHeading(IContainer container, PdfReportContext ctx, string title)
        => container.BorderBottom(0.8f).BorderColor(ctx.Palette.Line).PaddingBottom(3)
            .Text(title).FontSize(12).SemiBold().FontColor(ctx.Palette.Navy);

    /// <summary>2 列の表に「項目｜値」の 1 行を足す。</summary>
    public static void AddKeyValueRow(TableDescriptor table, PdfReportContext ctx, string key, string value)
    {
        var p = ctx.Palette;
        table.Cell().Background(p.Washi).BorderBottom(0.6f).BorderColor(p.Line).Padding(6).Text(key).FontSize(10).SemiBold().FontColor(p.Navy);
        table.Cell().BorderBottom(0.6f).BorderColor(p.Line).Padding(6).Text(value).FontSize(10);
    }

    /// <summary>表紙：題、印、版の名、ご相談者・テーマ・流派・作成日の表、信条、鑑定者の表記。</summary>
    public static void AddClassicCoverPage(IDocumentContainer container, PdfReportContext ctx, string customer, string theme, string ruleSetName, ClassicCoverContent content)
    {
        var p = ctx.Palette;
        var profile = ctx.Profile;
        var shown = customer.TrimEnd().EndsWith('様') ? customer : customer + " 様";
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                column.Item().PaddingTop(60).AlignCenter().Text(content.TitleMain).FontSize(28).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(10).AlignCenter().Text(content.TitleSub).FontSize(11).FontColor(p.SubInk);
                if (!string.IsNullOrWhiteSpace(ctx.Design.Tagline))
                {
                    column.Item().PaddingTop(6).AlignCenter().Text(ctx.Design.Tagline).FontSize(9.5f).FontColor(p.Gold);
                }
                column.Item().PaddingTop(28).AlignCenter().Width(72).Height(72).Border(2).BorderColor(p.Enji)
                    .AlignMiddle().AlignCenter().Text(content.SealChar).FontSize(36).Bold().FontColor(p.Enji);
                column.Item().PaddingTop(24).AlignCenter().Text(content.FormLabel).FontSize(14).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(30).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(110);
                        cols.RelativeColumn();
                    });
                    AddKeyValueRow(table, ctx, "ご相談者", shown);
                    AddKeyValueRow(table, ctx, "テーマ", theme);
                    AddKeyValueRow(table, ctx, "流派", ruleSetName);
                    AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                column.Item().PaddingTop(28).AlignCenter().Text(content.Credo).FontSize(9.5f).FontColor(p.SubInk);
                column.Item().PaddingTop(36).AlignCenter().Text(profile.Brand).FontSize(13).SemiBold().FontColor(profile.AccentColorHex);
                foreach (var line in new[] { profile.PractitionerName, profile.ContactLine, profile.LicenseLine }.Where(s => !string.IsNullOrWhiteSpace(s)))
                {
                    column.Item().PaddingTop(3).AlignCenter().Text(line!).FontSize(9).FontColor(p.SubInk);
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 鑑定文を【見出し】の行ごとに切り、(見出し, 本文) を出てきた順に返す。見出しは括弧を外し、
    /// 本文は前後の空白を除く。最初の見出しより前の文は含めない。
    /// </summary>
    public static IReadOnlyList<(string Heading, string Body)> SplitReadingTextOrdered(string text)
    {
        var sections = new List<(string Heading, string Body)>();
        string? heading = null;
        var body = new System.Text.StringBuilder();
        foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var open = line.TrimStart().StartsWith('【') ? line.IndexOf('【') : -1;
            var close = open >= 0 ? line.IndexOf('】', open) : -1;
            if (close < 0)
            {
                body.Append(line).Append('\n');
                continue;
            }
            if (heading != null) sections.Add((heading, body.ToString().Trim()));
            heading = line[(open + 1)..close].Trim();
            body.Clear();
        }
        if (heading != null) sections.Add((heading, body.ToString().Trim()));
        return sections;
    }

    /// <summary>見出しから本文を引く表（同じ見出しが重なれば最初のもの）。</summary>
    public static IReadOnlyDictionary<string, string> SplitReadingText(string text)
    {
        var map = new Dictionary<string, string>();
        foreach (var (heading, body) in SplitReadingTextOrdered(text)) map.TryAdd(heading, body);
        return map;
    }

    /// <summary>その見出しの本文の最初の段落（空行まで）。見出しが無ければ鑑定文の見出しでない最初の段落。</summary>
    public static string FirstParagraph(string text, string heading)
    {
        var source = SplitReadingText(text).TryGetValue(heading, out var body) && body.Length > 0
            ? body
            : string.Join("\n", (text ?? "").Replace("\r\n", "\n").Split('\n').Where(l => !l.TrimStart().StartsWith('【'))).Trim();
        var end = source.IndexOf("\n\n", StringComparison.Ordinal);
        return (end < 0 ? source : source[..end]).Trim();
    }

    /// <summary>Windows・Linux でファイル名に使えない文字を "_" にする。</summary>
    public static string MakeSafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
        var safe = new string(name.Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "report" : safe;
    }
}
