/*
 * Three exporters each take a request and write a file into the directory it names. A blank
 * directory throws an ArgumentException before any work is done. The monthly PDF is built with
 * QuestPDF in a fixed page order: cover, year overview table, one page per month and a closing
 * page. BizPdf.Save then returns the saved path, size and page count for the result. The text
 * exporter picks a plain-text or RTF builder, and the calendar exporter hands appointments and a
 * date window to IcsCalendarBuilder. Both create the directory, write UTF-8 and read the file size
 * back for their results.
 */
using System.Globalization;
using RenreTix.Application.Operations;
using FortuneKit.Application.Rulesets;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

// ============================================================
// 月運深掘りPDF・ICSカレンダー・鑑定文書き出し
// ============================================================
namespace RenreTix.Pdf;

/// <summary>月運深掘りレポートのPDF。12か月すべての旺衰を予報用に一覧し、月ごとの頁に日別の作用を並べます。</summary>
public sealed class BramerelMonthlyDeepPdfExporter : IBramerelMonthlyDeepPdfExporter
{
    /// <summary>
    /// The page order is fixed by the order of the calls inside the composition lambda. The page
    /// count in the result message comes from Save, so it counts the pages actually rendered, not
    /// the number of months.
    /// </summary>
    public BramerelMonthlyDeepPdfResult Export(BramerelMonthlyDeepPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        PdfReportContext context = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        BramerelMonthlyDeepContent c = request.Content;

        // Each Add method appends its own pages to the same container. A month whose day table
        // overflows continues onto further pages before the next month starts.
        Document document = Document.Create(container =>
        {
            AddCover(container, context, c);
            AddOverview(container, context, c);
            foreach (BramerelMonthlyDeepMonth m in c.Months)
            {
                AddMonthPage(container, context, m);
            }
            BramerelToolPdf.Closing(container, context, "ご利用にあたって",
                "月運深掘りレポートは、立卦した卦の世爻（用神）に対して、月建（節入りで切り替わる月の地支）と日辰（日の干支）が及ぼす作用を、12か月すべての月と各日に広げて並べた資料です。作用は生・合・比和・剋・冲・旬空などの事実を旺・平・弱の3段で示したもので、本ソフト独自の指標です。出来事の起こる日を示すものではありません。大切なご判断は、鑑定結果全体とあわせてお考えください。");
        });

        // A blank or whitespace-only customer name drops the name segment entirely. That gives
        // 月運深掘り_{year}年_{stamp}.pdf instead of leaving an empty "_" slot.
        string name = string.IsNullOrWhiteSpace(c.CustomerName) ? "" : $"{c.CustomerName}_";
        (string path, long sizeBytes, int pageCount) = BizPdf.Save(document, request.OutputDirectory,
            $"月運深掘り_{name}{c.Year}年_{BizPdf.Stamp}.pdf");
        // The timestamp is taken after saving, so it marks when the file was finished.
        return new BramerelMonthlyDeepPdfResult(path, sizeBytes, pageCount, DateTimeOffset.Now,
            $"月運深掘りレポート（{c.Year}年・{c.Months.Count}か月・{pageCount}頁）を作成しました。");
    }

    /// <summary>
    /// Builds the single cover page: a heading, the year in large type, a key-value table of the
    /// reading's basis and a closing note. The creation date is local time in the yyyy年M月d日 format.
    /// </summary>
    private static void AddCover(IDocumentContainer container, PdfReportContext ctx, BramerelMonthlyDeepContent c)
    {
        PdfPalette p = ctx.Palette;
        // Every page is configured and given its footer through PdfReportComponents with the same
        // context, so all pages share one layout and theme.
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "月運深掘りレポート", $"{c.Year}年　月ごとの世爻・用神の旺衰と日別の作用");
                column.Item().PaddingTop(24).AlignCenter().Text($"{c.Year}年").FontSize(40).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).Element(e => BizPdf.KeyValueTable(e, ctx,
                [
                    ("お名前", string.IsNullOrWhiteSpace(c.CustomerName) ? "（指定なし）" : $"{c.CustomerName} 様"),
                    ("対象", $"{c.Year}年1月1日を含む節月から12か月"),
                    ("基準の卦", c.HexagramLine),
                    ("用神", c.YongLine),
                    ("世爻", c.ShiLine),
                    ("使用流派", c.ProfileName),
                    ("基準の立卦", c.BasisNote),
                    ("作成日", DateTime.Now.ToString("yyyy年M月d日"))
                ]));
                BizPdf.Note(column, p, "次ページの一覧で12か月の流れをつかみ、続く月別ページで、各日の日辰が世爻・用神に及ぼす作用（旺・平・弱）と旬空を確認できます。", 14);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// One table with one row per entry in c.Months, followed by a note that explains the columns.
    /// </summary>
    private static void AddOverview(IDocumentContainer container, PdfReportContext ctx, BramerelMonthlyDeepContent c)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間俯瞰", "月建ごとの世爻・用神の旺衰と、日別の作用の内訳");
                column.Item().PaddingTop(8).Table(table =>
                {
                    // The fixed widths are in points; the relative columns share what is left.
                    // With weights 2.6 : 1 : 1, the period column takes 2.6/4.6, about 57% of that
                    // space.
                    table.ColumnsDefinition(x =>
                    {
                        x.ConstantColumn(34);   // №
                        x.ConstantColumn(44);   // 月建
                        x.RelativeColumn(2.6f); // 期間
                        x.RelativeColumn(1);    // 世爻
                        x.RelativeColumn(1);    // 用神
                        x.ConstantColumn(40);   // 旺の日
                        x.ConstantColumn(40);   // 弱の日
                        x.ConstantColumn(40);   // 旬空の日
                    });
                    // QuestPDF fills cells left to right, so headers, ColumnsDefinition and the
                    // body cells below must keep the same order and count. Adding a column means
                    // changing all three together.
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), p, "№", true, 8);
                        BramerelToolPdf.Header(h.Cell(), p, "月建", true, 8);
                        BramerelToolPdf.Header(h.Cell(), p, "期間（節入りから）", false, 8);
                        BramerelToolPdf.Header(h.Cell(), p, "世爻", true, 8);
                        BramerelToolPdf.Header(h.Cell(), p, "用神", true, 8);
                        BramerelToolPdf.Header(h.Cell(), p, "旺の日", true, 8);
                        BramerelToolPdf.Header(h.Cell(), p, "弱の日", true, 8);
                        BramerelToolPdf.Header(h.Cell(), p, "旬空の日", true, 8);
                    });
                    foreach (BramerelMonthlyDeepMonth m in c.Months)
                    {
                        // The banding follows m.Index, not the loop position: even indices get
                        // Washi, odd ones white. Repeated or skipped indices break the
                        // alternation.
                        string shade = m.Index % 2 == 0 ? p.Washi : "#FFFFFF";
                        BramerelToolPdf.Body(table.Cell(), p, shade, m.Index.ToString(CultureInfo.InvariantCulture),
                            8.4f, true, true, null, 3.4f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, m.MonthLabel, 8.6f, true, true, p.Navy, 3.4f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, m.PeriodLabel, 8.0f, false, false, null, 3.4f);
                        // A month-broken Shi line gets the （月破） suffix, and the cell is emphasised
                        // in Enji.
                        BramerelToolPdf.Body(table.Cell(), p, shade, m.ShiLevelLabel + (m.ShiBroken ? "（月破）" : ""),
                            8.4f, true, m.ShiBroken, m.ShiBroken ? p.Enji : null, 3.4f);
                        // A null Yong label prints "―" in place of a rating.
                        BramerelToolPdf.Body(table.Cell(), p, shade,
                            m.YongLevelLabel is null ? "―" : m.YongLevelLabel + (m.YongBroken ? "（月破）" : ""),
                            8.4f, true, m.YongBroken, m.YongBroken ? p.Enji : null, 3.4f);
                        // The day counts are written with invariant culture, so digits never pick
                        // up locale formatting.
                        BramerelToolPdf.Body(table.Cell(), p, shade, m.WangDays.ToString(CultureInfo.InvariantCulture),
                            8.4f, true, false, null, 3.4f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, m.RuoDays.ToString(CultureInfo.InvariantCulture),
                            8.4f, true, false, null, 3.4f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, m.KongDays.ToString(CultureInfo.InvariantCulture),
                            8.4f, true, false, null, 3.4f);
                    }
                });
                column.Item().PaddingTop(10).Text("世爻・用神の欄は月建（節月）が与える旺衰、旺・弱の日は日辰が世爻に及ぼす作用の日数です。月の途中の節入りで月建は切り替わります。").FontSize(9).FontColor(p.SubInk).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Renders one month: a rating summary line, the optional Shi and Yong explanations, then a row
    /// for each entry in m.Days.
    /// </summary>
    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, BramerelMonthlyDeepMonth m)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{m.Index}か月目　{m.MonthLabel}", m.PeriodLabel);
                column.Item().PaddingTop(2).Text("月建が世爻に与える旺衰："
                    + m.ShiLevelLabel + (m.ShiBroken ? "（月破）" : "")
                    + (m.YongLevelLabel is null ? "" : "　用神：" + m.YongLevelLabel + (m.YongBroken ? "（月破）" : ""))).FontSize(10).SemiBold().FontColor(p.Navy);
                // Blank texts add no row at all, so no empty labelled line appears.
                if (!string.IsNullOrWhiteSpace(m.ShiText))
                {
                    column.Item().PaddingTop(3).Text("世爻　" + m.ShiText).FontSize(8.8f).LineHeight(1.45f);
                }
                if (!string.IsNullOrWhiteSpace(m.YongText))
                {
                    column.Item().PaddingTop(2).Text("用神　" + m.YongText).FontSize(8.8f).LineHeight(1.45f);
                }
                // The tighter line height applies to every cell in this table through the default
                // text style, which keeps day rows compact.
                column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.05f)).Table(table =>
                {
                    table.ColumnsDefinition(x =>
                    {
                        x.ConstantColumn(44); // 日付
                        x.ConstantColumn(22); // 曜
                        x.ConstantColumn(34); // 日辰
                        x.RelativeColumn(2);  // 世爻への作用
                        x.ConstantColumn(54); // 世爻
                        x.RelativeColumn(2);  // 用神への作用
                        x.ConstantColumn(54); // 用神
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), p, "日付", true, 7.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "曜", true, 7.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "日辰", true, 7.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "世爻への作用", false, 7.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "世爻", true, 7.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "用神への作用", false, 7.8f);
                        BramerelToolPdf.Header(h.Cell(), p, "用神", true, 7.8f);
                    });
                    // Here the banding uses the loop position i, unlike the overview, which uses
                    // the month index.
                    for (int i = 0; i < m.Days.Count; i++)
                    {
                        BramerelMonthlyDeepDay d = m.Days[i];
                        // A day with HasKong always shows grey, whatever its position. Otherwise
                        // odd positions get Washi, so i=0 is white and i=1 is Washi; a kong day at
                        // i=1 is grey.
                        string shade = d.HasKong ? "#EFEFEF" : (i % 2 == 1 ? p.Washi : "#FFFFFF");
                        // The weekday is matched against the exact strings "日" and "土". Sunday is
                        // shown in Enji, Saturday in Navy, and any other value in the default
                        // colour.
                        string? weekdayColor = d.Weekday == "日" ? p.Enji : d.Weekday == "土" ? p.Navy : null;
                        // The date is shown as month/day without the year or zero padding, e.g.
                        // 3/5.
                        BramerelToolPdf.Body(table.Cell(), p, shade, $"{d.Date.Month}/{d.Date.Day}", 7.8f, true, true, null, 2.0f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, d.Weekday, 7.8f, true, false, weekdayColor, 2.0f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, d.Pillar, 8.0f, true, true, null, 2.0f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, d.ShiEffect, 7.6f, false, false, null, 2.0f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, d.ShiLevel, 7.6f, true, false, null, 2.0f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, d.YongEffect, 7.6f, false, false, null, 2.0f);
                        BramerelToolPdf.Body(table.Cell(), p, shade, d.YongLevel, 7.6f, true, false, null, 2.0f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}

/// <summary>鑑定文（レポート本文）のテキスト／RTF書き出し。</summary>
public sealed class BramerelTextReportExporter : ITextReportExporter
{
    /// <summary>
    /// Writes the reading text in the requested format and returns the path, the byte size and a
    /// message.
    /// </summary>
    public TextReportExportResult Export(TextReportExportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // CreateDirectory does nothing if the directory already exists, so repeated exports into
        // the same folder work.
        Directory.CreateDirectory(request.OutputDirectory);
        // Any format other than Rtf falls through to plain text.
        bool rtf = request.Format == TextReportFormat.Rtf;
        string content = rtf
            ? RtfReportBuilder.Build(request)
            : PlainTextReportBuilder.Build(request);
        string extension = rtf ? "rtf" : "txt";
        // MakeSafeFileName is applied to the whole name, including the customer name and
        // extension, before the path is joined.
        string path = Path.Combine(request.OutputDirectory,
            PdfReportComponents.MakeSafeFileName($"鑑定書_{request.CustomerName}_{BizPdf.Stamp}.{extension}"));
        // Plain text gets a UTF-8 byte-order mark so editors detect the encoding. RTF is written
        // without one, so the file starts directly with its own header.
        File.WriteAllText(path, content, rtf ? new System.Text.UTF8Encoding(false) : new System.Text.UTF8Encoding(true));
        // The size is read back from disk after writing, so it includes the byte-order mark when
        // one is written.
        var info = new FileInfo(path);
        return new TextReportExportResult(path, info.Length, DateTimeOffset.Now,
            $"鑑定文を{(rtf ? "RTF（Word互換）" : "テキスト")}で書き出しました。");
    }
}

/// <summary>予約（事務管理の予定）のカレンダー書き出し（iCalendar .ics）。Outlook・Googleカレンダー等へ取り込めます。</summary>
public sealed class BramerelIcsExporter : IIcsExporter
{
    /// <summary>
    /// Writes booked appointments as an iCalendar file for the window that FromDate and Days
    /// define.
    /// </summary>
    public IcsExportResult Export(IcsExportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        Directory.CreateDirectory(request.OutputDirectory);
        // The builder returns both the calendar text and the number of events it emitted. The
        // message uses that count, not the size of the appointment list.
        IcsCalendarBuilder.BuildResult result = IcsCalendarBuilder.Build(request.Appointments, request.FromDate, request.Days);
        // FromDate appears as yyyyMMdd in the file name, e.g. 予約カレンダー_20250301_{stamp}.ics.
        string path = Path.Combine(request.OutputDirectory,
            PdfReportComponents.MakeSafeFileName($"予約カレンダー_{request.FromDate:yyyyMMdd}_{BizPdf.Stamp}.ics"));
        // The calendar is written as UTF-8 without a byte-order mark.
        File.WriteAllText(path, result.Content, new System.Text.UTF8Encoding(false));
        var info = new FileInfo(path);
        return new IcsExportResult(path, info.Length, result.EventCount, DateTimeOffset.Now,
            $"予約{result.EventCount}件をカレンダー形式（.ics）で書き出しました。");
    }
}
