/*
 * Writes a premium-only PDF that compares a client's previous and current readings. Export checks
 * the edition flag and the output folder, builds one shared report context, and then composes four
 * pages in a fixed order from a single BramerelDiffContent: cover, changed items, six-line table and
 * closing notes. Every page branches on HasPriorReading, so a first-time client still gets a
 * complete document that shows only the current reading. After the file is written, the result
 * gives the path, byte size and page count read back from the saved file.
 */
using RenreTix.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

/// <summary>
/// リピーター差分レポートPDF出力。プロプレミアム版限定の有償機能。無償版では出力しない。
/// </summary>
public sealed class BramerelDiffReportPdfExporter : IBramerelDiffReportPdfExporter
{
    /// <summary>
    /// Edition switch read at the start of Export; the non-premium branch returns before any
    /// directory or file is touched.
    /// </summary>
    private static readonly bool IsPremiumBuild = true;
    public BramerelDiffPdfResult Export(BramerelDiffPdfRequest request)
    {
        // The non-premium result has an empty path, zero size and zero pages, plus a message
        // explaining the restriction, so nothing is produced on disk.
        if (!IsPremiumBuild)
        {
            return new BramerelDiffPdfResult(
                "",
                0,
                0,
                DateTimeOffset.Now,
                "リピーター差分レポートPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。");
        }

        // This check comes before CreateDirectory, so a blank or whitespace-only path throws
        // instead of creating a folder; the exception names request rather than the property.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // Creates any missing parent folders and leaves an existing folder as it is.
        Directory.CreateDirectory(request.OutputDirectory);
        var ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var c = request.Content;
        // The order of calls here is the page order of the PDF; the closing page's text repeats
        // the list of compared items.
        var document = Document.Create(container => { AddCoverPage(container, ctx, c); AddChangePage(container, ctx, c); AddLinePage(container, ctx, c); BramerelToolPdf.Closing(container, ctx, "ご利用にあたって", "本書は、同じ方の前回の立卦と今回の立卦を比べ、本卦・変卦・宮と卦次・世応・動爻・用神・旺衰が切り替わった点だけを抜き出したものです。卦が変わること自体の良し悪しを示すものではなく、新たな吉凶の採点は含みません。前回との違いを、ご相談の経過を振り返る手がかりとしてお使いください。"); });
        // The timestamp is precise to the second (yyyyMMdd_HHmmss) and keeps repeated exports for
        // one client apart; the cover's creation date below reads the clock again, separately.
        var fileName = PdfReportComponents.MakeSafeFileName($"{c.CustomerName}_断易リピーター差分_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(filePath);
        // Size and page count come from reading the written file back, so they describe the actual
        // PDF; the message notes when only the current reading was available.
        return new BramerelDiffPdfResult(filePath, new FileInfo(filePath).Length, BramerelToolPdf.CountPages(filePath), DateTimeOffset.Now, c.HasPriorReading ? "リピーター差分レポートを作成しました。" : "リピーター差分レポートを作成しました（前回の立卦が見つからないため、今回の卦のみの内容です）。");
    }

    // 表紙：比較する2つの立卦の概要と、切り替わった項目の件数
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, BramerelDiffContent c)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "リピーター差分レポート", "前回の立卦と今回の立卦の切替わり");
                column.Item().PaddingTop(20).AlignCenter().Text(c.CustomerName + " 様").FontSize(26).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(cols => { cols.ConstantColumn(130); cols.RelativeColumn(); });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "前回の立卦", c.HasPriorReading ? c.BeforeSummary : "見つかりませんでした");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今回の立卦", c.AfterSummary);
                    // Without a prior reading this row shows a dash instead of 0件, so a missing
                    // history is not read as "nothing changed".
                    PdfReportComponents.AddKeyValueRow(table, ctx, "切り替わった項目", c.HasPriorReading ? $"{c.Changes.Count}件（変わらなかった項目 {c.UnchangedItems}件）" : "―");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", c.ProfileName);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Column(box =>
                {
                    box.Item().Text("この報告書の見方").FontSize(11).SemiBold().FontColor(p.Navy);
                    box.Item().PaddingTop(6).Text(c.HasPriorReading ? "断易は、立てるたびに別の卦が出ます。次ページでは、前回と今回で切り替わった項目（本卦・変卦・宮と卦次・世応・動爻・用神・用神と世爻の旺衰）だけを並べています。その次のページでは、六爻の各位の六親・干支五行・旺衰を前回と今回で並べ、変わった位に印を付けています。" : "この方の前回の立卦記録が見つかりませんでした。今回の立卦の六爻のみを掲載しています（立卦のたびに記録されるのはプロプレミアム版の機能で、記録が始まる前の鑑定は比較できません）。")
                        .FontSize(9.8f).LineHeight(1.6f);
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // 切り替わった項目一覧（前回→今回）
    private static void AddChangePage(IDocumentContainer container, PdfReportContext ctx, BramerelDiffContent c)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "切り替わった項目", "本卦・用神・旺衰の前回と今回");
                // This return leaves only this page's column lambda, so the footer is still added
                // but the unchanged-count note at the bottom is skipped; with a prior reading and
                // zero changes, the note still appears.
                if (!c.HasPriorReading)
                {
                    column.Item().PaddingTop(12).Text("前回の立卦が見つからないため、比較できる項目はありません。").FontSize(10.5f);
                    return;
                }
                else if (c.Changes.Count == 0)
                {
                    column.Item().PaddingTop(12).Text("前回と今回で、切り替わった項目はありません。").FontSize(10.5f);
                }
                else
                {
                    column.Item().PaddingTop(8).Table(table =>
                    {
                        table.ColumnsDefinition(cols => { cols.ConstantColumn(44); cols.ConstantColumn(86); cols.RelativeColumn(); cols.RelativeColumn(); });
                        table.Header(h => { BramerelToolPdf.Header(h.Cell(), p, "区分", true, 9); BramerelToolPdf.Header(h.Cell(), p, "項目", true, 9); BramerelToolPdf.Header(h.Cell(), p, "前回", false, 9); BramerelToolPdf.Header(h.Cell(), p, "今回", false, 9); });
                        for (var i = 0; i < c.Changes.Count; i++)
                        {
                            var x = c.Changes[i];
                            // Zebra striping by index: rows 1, 3, 5… get the Washi colour and rows
                            // 0, 2, 4… are white.
                            var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                            BramerelToolPdf.Body(table.Cell(), p, bg, x.Category, 9, true, false, null, 5);
                            BramerelToolPdf.Body(table.Cell(), p, bg, x.Item, 9.2f, true, true, null, 5);
                            BramerelToolPdf.Body(table.Cell(), p, bg, x.Before, 9.2f, false, false, null, 5);
                            BramerelToolPdf.Body(table.Cell(), p, bg, x.After, 9.2f, false, true, null, 5);
                        }
                    });
                }
                // The unchanged count is taken from the content as given and is not computed from
                // Changes.
                column.Item().PaddingTop(10).Text($"前回と変わらなかった項目：{c.UnchangedItems}件（本卦・変卦・宮と卦次・世応・動爻・占的・用神・用神と世爻の旺衰・用神の状態のうち）").FontSize(9).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // 六爻の各位の前回と今回（六親・干支五行・旺衰を横並び、変わった位に◆）
    private static void AddLinePage(IDocumentContainer container, PdfReportContext ctx, BramerelDiffContent c)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "六爻の各位の前回と今回", c.HasPriorReading ? "変わった位に印（◆）を付けています" : "今回の卦の六爻");
                column.Item().PaddingTop(8).Table(table =>
                {
                    table.ColumnsDefinition(cols => { cols.ConstantColumn(54); cols.RelativeColumn(); cols.RelativeColumn(); cols.ConstantColumn(30); });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), p, "爻位", true, 9);
                        BramerelToolPdf.Header(h.Cell(), p, c.HasPriorReading ? "前回（六親 干支五行・旺衰）" : "前回", false, 9);
                        BramerelToolPdf.Header(h.Cell(), p, "今回（六親 干支五行・旺衰）", false, 9);
                        BramerelToolPdf.Header(h.Cell(), p, "変化", true, 9);
                    });
                    // Rows are drawn in the order LineRows supplies them, so the footnote's
                    // top-line-first order depends on how that list is built.
                    for (var i = 0; i < c.LineRows.Count; i++)
                    {
                        var r = c.LineRows[i];
                        // Changed rows take a fixed grey that overrides the zebra colour; for rows
                        // 0–2 where only row 2 changed, the backgrounds are white, Washi, then
                        // #EFEFEF.
                        var bg = r.Changed ? "#EFEFEF" : (i % 2 == 1 ? p.Washi : "#FFFFFF");
                        BramerelToolPdf.Body(table.Cell(), p, bg, r.PosLabel, 9.4f, true, true, null, 6);
                        BramerelToolPdf.Body(table.Cell(), p, bg, r.Before, 9.4f, false, false, null, 6);
                        BramerelToolPdf.Body(table.Cell(), p, bg, r.After, 9.4f, false, r.Changed, null, 6);
                        // The change column shows ◆ in the Enji colour for changed positions and
                        // stays empty otherwise.
                        BramerelToolPdf.Body(table.Cell(), p, bg, r.Changed ? "◆" : "", 10f, true, true, p.Enji, 6);
                    }
                });
                column.Item().PaddingTop(10).Text("表は上爻から初爻の順です。旺衰は旺・平・弱の3段表示で、月令・日辰・動変・空破の事実を集計した見立てです。").FontSize(9).FontColor(p.SubInk).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
