/*
 * Writes the premium-only follow-up center PDF from the events BramerelFollowUpDetector found for
 * each customer. Export checks the edition flag and the output folder, builds the shared report
 * context, and composes one flowing page set: the period and counts, then every event in date
 * order with the customer, kind, title and detail; an empty list gets a notice instead. The closing
 * page follows. BizPdf.Save writes the file and gives its size and page count.
 */
using RenreTix.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

/// <summary>
/// フォローセンター（追客候補の一覧）PDF出力。月建の切替わりと誕生日を日付順に並べる。プロプレミアム版限定の有償機能。
/// </summary>
public sealed class BramerelFollowUpCenterPdfExporter : IFollowUpCenterPdfExporter
{
    /// <summary>
    /// Edition switch read at the start of Export; the non-premium branch returns before any
    /// directory or file is touched.
    /// </summary>
    private static readonly bool IsPremiumBuild = true;

    public FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request)
    {
        if (!IsPremiumBuild)
        {
            return new FollowUpCenterPdfResult("", 0, 0, DateTimeOffset.Now, BramerelBusinessMessages.FollowUpRefused);
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        var ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        // The detector clamps the window the same way, so the period shown is the one searched.
        var months = Math.Clamp(request.Months, BramerelFollowUpDetector.MinMonths, BramerelFollowUpDetector.MaxMonths);
        var events = request.Events.OrderBy(e => e.Date).ToList();
        var customers = events.Select(e => e.CustomerId).Distinct().Count();
        var (path, bytes, pages) = BizPdf.Save(Document.Create(container =>
        {
            AddList(container, ctx, request.FromDate, months, events, customers);
            BramerelToolPdf.Closing(container, ctx, "ご利用にあたって",
                "フォローセンターは、各お客様の前回の立卦と生年月日だけから、月建の切替わりで世爻・用神の旺衰が変わる日と、誕生日を拾った一覧です。"
                + "月建の切替わりは、前回と同じ卦を月だけ変えて見たもので、新たな立卦ではありません。ご連絡のきっかけを探す目安としてお使いください。");
        }), request.OutputDirectory, $"フォローセンター_{request.FromDate:yyyyMMdd}_{months}か月_{BizPdf.Stamp}.pdf");
        return new FollowUpCenterPdfResult(path, bytes, pages, DateTimeOffset.Now,
            $"フォローセンターPDF（{customers}名・{events.Count}件・{pages}頁）を作成しました。");
    }

    private static void AddList(IDocumentContainer container, PdfReportContext ctx, DateOnly from, int months,
        IReadOnlyList<BramerelFollowUpEvent> events, int customers)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "フォローセンター", $"今後{months}か月の追客候補（月建の切替わり・誕生日）");
                column.Item().PaddingTop(14).Element(e => BizPdf.KeyValueTable(e, ctx,
                [
                    ("対象期間", $"{BramerelToolPdf.Ymd(from)}の翌日〜{BramerelToolPdf.Ymd(from.AddMonths(months))}"),
                    ("候補", $"{customers}名・{events.Count}件"),
                    .. BramerelFollowUpKinds.All.Select(k => (k, $"{events.Count(e => e.Kind == k)}件")),
                    ("作成日", DateTime.Now.ToString("yyyy年M月d日")),
                ]));
                if (events.Count == 0)
                {
                    BizPdf.Note(column, p, "この期間に拾える追客候補はありません（前回の立卦の記録か生年月日が登録されたお客様が対象です）。", 16);
                    return;
                }
                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(62);
                        cols.ConstantColumn(92);
                        cols.ConstantColumn(70);
                        cols.RelativeColumn();
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), p, "日付", true, 8.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "お客様", false, 8.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "種別", true, 8.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "内容", false, 8.8f);
                    });
                    for (var i = 0; i < events.Count; i++)
                    {
                        var ev = events[i];
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        BramerelToolPdf.Body(table.Cell(), p, bg, $"{ev.Date:M月d日}（{BramerelToolLabels.Weekday(ev.Date)}）", 8.8f, true, false, null, 4);
                        BramerelToolPdf.Body(table.Cell(), p, bg, ev.CustomerName + " 様", 9f, false, true, null, 4);
                        BramerelToolPdf.Body(table.Cell(), p, bg, ev.Kind, 8.6f, true, false,
                            ev.Kind == BramerelFollowUpKinds.Birthday ? p.Gold : p.Enji, 4);
                        BramerelToolPdf.Body(table.Cell(), p, bg, ev.Title + "\n" + ev.Detail, 8.6f, false, false, null, 4);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
