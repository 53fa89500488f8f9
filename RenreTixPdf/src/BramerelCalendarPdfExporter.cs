/*
 * Lays out one month of precomputed calendar data as a PDF. A cover section explains the columns
 * and lists the solar-term entries, and a table section gives one row per day. Export checks the
 * output directory and builds the shared context through BramerelToolPdf. It then composes both
 * sections, writes a timestamped file, and reads that file back for its size and page count. This
 * class only places values from the request's content and computes none of them.
 */
using RenreTix.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

/// <summary>
/// 断易暦のPDF化（FortuneKit.Pdf / QuestPDF）。日ごとに日辰・旬・旬空・月建を罫線表で組む。
/// 見出し・フッター・体験版ウォーターマークとフォントは BramerelToolPdf の共通組版に従う。
/// </summary>
public sealed class BramerelCalendarPdfExporter : IBramerelCalendarPdfExporter
{
    private static readonly bool IsPremiumBuild = true;

    public BramerelCalendarPdfExporter()
    {
    }

    public BramerelCalendarPdfResult Export(BramerelCalendarPdfRequest request)
    {
        // 暦PDFはプロプレミアム版限定の機能。
        if (!IsPremiumBuild)
        {
            return new BramerelCalendarPdfResult(
                string.Empty,
                0,
                0,
                DateTimeOffset.Now,
                "断易暦PDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。");
        }

        // A blank or whitespace-only directory throws before anything is created on disk.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        Directory.CreateDirectory(request.OutputDirectory);
        // The context also registers the fonts, so it must exist before the document is composed.
        var ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var content = request.Content;

        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, content);
            AddTablePage(container, ctx, content);
        });

        // The name combines the content's year and month with the local time to the second, so
        // exports of the same month made in different seconds get distinct names.
        var fileName = PdfReportComponents.MakeSafeFileName($"断易暦_{content.Year}年{content.Month}月_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        // The file must exist before the result is built, because both its length and its page
        // count are read back from disk.
        document.GeneratePdf(path);
        return new BramerelCalendarPdfResult(path, new FileInfo(path).Length, BramerelToolPdf.CountPages(path), DateTimeOffset.Now, $"断易暦（{content.Year}年{content.Month}月）を作成しました。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, BramerelCalendarContent content)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "断易暦", $"{content.Year}年{content.Month}月　日ごとの日辰・旬空・月建");
                column.Item().PaddingTop(24).AlignCenter().Text($"{content.Year}年{content.Month}月").FontSize(40).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(130);
                        cols.RelativeColumn();
                    });
                    // The day count comes from the supplied rows, so 31 rows for October would
                    // show 31日間.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象月", $"{content.Year}年{content.Month}月（{content.Days.Count}日間）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", content.ProfileName);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "日辰", "その日付の日干支（0時区切り）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "月建", "節入りの時刻で切り替わる節月の地支");
                    var notes = content.TermNotes;
                    // When the month has no term entry, the first day's month branch is shown as
                    // covering the whole month; if Days is empty, the ?. yields null and that part
                    // is left blank.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "この月の節入り", notes.Count == 0 ? $"なし（月初から月末まで{content.Days.FirstOrDefault()?.MonthBranch}）" : string.Join("\n", notes));
                    // The creation date is the local current date and is unrelated to the month
                    // being shown.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                column.Item().PaddingTop(20).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(12).Column(box =>
                {
                    box.Item().Text("この暦の見方").FontSize(11).SemiBold().FontColor(p.Navy);
                    box.Item().PaddingTop(6).Text("断易では、占った日の日辰（日干支）・月建・旬空が、爻の旺衰や応期を測る基準になります。次ページの一覧は、その月の各日について日辰、属する旬、旬空（空亡）の2支、月建を並べたものです。").FontSize(9.8f).LineHeight(1.6f);
                    box.Item().PaddingTop(6).Text("月建は暦の月（1日〜末日）ではなく、節入りの時刻で切り替わります。月の途中に節入りがある日は、備考に節名と時刻を記しています。その時刻より前の立卦は前の月建、後の立卦は次の月建で読みます。").FontSize(9.8f).LineHeight(1.6f);
                    box.Item().PaddingTop(6).Text("標準の流派では日界が23時（子初換日）のため、23時以降に立てた卦は翌日の日辰で読みます。").FontSize(9.8f).LineHeight(1.6f);
                });
                column.Item().PaddingTop(14).Text("※ 本暦は日辰・旬空・月建の一覧です。吉凶の採点は含みません。行動の判断は鑑定結果とあわせてご覧ください。").FontSize(9).FontColor(p.SubInk).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddTablePage(IDocumentContainer container, PdfReportContext ctx, BramerelCalendarContent content)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{content.Year}年{content.Month}月　断易暦一覧", "日辰・旬・旬空・月建と節入り");
                // The line height applies to all text inside the table, which keeps the rows
                // compact.
                column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.1f)).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // There are six fixed widths in points for the day, weekday, day pillar,
                        // xun, xun kong and month branch, and the notes column takes the remaining
                        // width; this order must match the seven header cells and the seven Body
                        // calls per row.
                        cols.ConstantColumn(28);
                        cols.ConstantColumn(24);
                        cols.ConstantColumn(40);
                        cols.ConstantColumn(54);
                        cols.ConstantColumn(40);
                        cols.ConstantColumn(66);
                        cols.RelativeColumn();
                    });
                    // As a QuestPDF table header, it repeats at the top of each page when the rows
                    // run past one page.
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), p, "日", true);
                        BramerelToolPdf.Header(h.Cell(), p, "曜", true);
                        BramerelToolPdf.Header(h.Cell(), p, "日辰", true);
                        BramerelToolPdf.Header(h.Cell(), p, "旬", true);
                        BramerelToolPdf.Header(h.Cell(), p, "旬空", true);
                        BramerelToolPdf.Header(h.Cell(), p, "月建", true);
                        BramerelToolPdf.Header(h.Cell(), p, "備考（節入り・旬のはじまり）");
                    });

                    for (var i = 0; i < content.Days.Count; i++)
                    {
                        var d = content.Days[i];
                        // 節入りのある日は灰色、それ以外は偶数行に和紙色を置く。
                        var bg = d.TermNote.Length > 0 ? "#EFEFEF" : (i % 2 == 1 ? p.Washi : "#FFFFFF");
                        // Sunday uses Enji and Saturday uses Navy; other days keep the default
                        // text colour.
                        var weekColor = d.Weekday == "日" ? p.Enji : (d.Weekday == "土" ? p.Navy : null);
                        // The positional arguments are size, centring and bold, so the day number
                        // is centred and bold.
                        BramerelToolPdf.Body(table.Cell(), p, bg, d.Date.Day.ToString(System.Globalization.CultureInfo.InvariantCulture), 8.8f, true, true);
                        BramerelToolPdf.Body(table.Cell(), p, bg, d.Weekday, 8.8f, true, color: weekColor);
                        BramerelToolPdf.Body(table.Cell(), p, bg, d.DayPillar, 9f, true, true);
                        BramerelToolPdf.Body(table.Cell(), p, bg, d.XunLabel, 8.2f, true);
                        BramerelToolPdf.Body(table.Cell(), p, bg, d.XunKong, 9f, true);
                        // The month branch is bolded only on a term-entry day, the day the branch
                        // can change.
                        BramerelToolPdf.Body(table.Cell(), p, bg, d.MonthBranch, 8.6f, true, d.TermNote.Length > 0);

                        // The cell is added even when both notes are absent, because every row
                        // needs seven cells to keep the columns aligned.
                        var notes = new List<string>();
                        if (d.TermNote.Length > 0)
                        {
                            notes.Add(d.TermNote);
                        }
                        if (d.IsXunStart)
                        {
                            notes.Add($"{d.XunLabel}のはじまり");
                        }
                        // Several notes are joined with a full-width space; for example, a term
                        // note plus the start of a xun both appear on the same row.
                        BramerelToolPdf.Body(table.Cell(), p, bg, string.Join("　", notes), 8.2f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
