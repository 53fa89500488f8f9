/*
 * Renders the almanac content in the request into a multi-page PDF on disk. It then reports where
 * the file went, its size in bytes and its page count. Export creates one PdfReportContext from
 * the profile, trial flag and design theme, and passes it with the same content object to every
 * page builder. Pages are added in a fixed order: cover, usage notes, year overview, one page per
 * entry in content.Months, then the memo page. Each builder calls ConfigurePage first and
 * AddFooter last on its page, with a column of body items between them.
 */
using System;
using System.IO;
using RenreTix.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

public sealed class BramerelTechoPdfExporter : IBramerelTechoPdfExporter
{
    /// <summary>
    /// Gates Export. When false, Export returns a result with an empty path, zero size and zero
    /// pages, plus a message, and writes no file.
    /// </summary>
    private static readonly bool IsPremiumBuild = true;

    /// <summary>
    /// Checks the output directory, creates it if needed and builds the document. It writes the
    /// document under a timestamped name, then returns the path, byte length, page count, time and
    /// a status message. An empty or whitespace directory throws ArgumentException before anything
    /// is written.
    /// </summary>
    public BramerelTechoPdfResult Export(BramerelTechoPdfRequest request)
    {
        if (!IsPremiumBuild)
        {
            return new BramerelTechoPdfResult("", 0L, 0, DateTimeOffset.Now, "年間手帳PDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。");
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Must run before GeneratePdf, which writes straight to a path inside this directory.
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(request.OutputDirectory);
        // One context serves every page, so the palette and profile stay the same across the whole
        // document.
        PdfReportContext ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        BramerelTechoContent content = request.Content;
        Document document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, content);
            AddUsagePage(container, ctx, content);
            AddYearOverviewPage(container, ctx, content);
            // Month pages follow the order of content.Months. The list is not sorted or filtered
            // here.
            foreach (BramerelTechoMonth month in content.Months)
            {
                AddMonthPage(container, ctx, content, month);
            }

            AddMemoPage(container, ctx);
        });
        // A blank customer name gives no prefix, so the file name starts with the fixed title.
        // Otherwise the name and an underscore go in front.
        string prefix = (string.IsNullOrWhiteSpace(content.CustomerName) ? "" : (content.CustomerName + "_"));
        // The timestamp, down to seconds, tells apart repeated exports for the same customer and
        // year. The whole name, prefix included, goes through MakeSafeFileName.
        string safeFileName = PdfReportComponents.MakeSafeFileName(prefix + $"断易年間手帳_{content.Year}年_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        string outputPath = Path.Combine(request.OutputDirectory, safeFileName);
        document.GeneratePdf(outputPath);
        // Size and page count are read back from the written file. The page count comes from
        // CountPages on that file, not from Months.Count.
        FileInfo info = new FileInfo(outputPath);
        return new BramerelTechoPdfResult(outputPath, info.Length, BramerelToolPdf.CountPages(outputPath), DateTimeOffset.Now, $"年間手帳（{content.Year}年）を作成しました。");
    }

    /// <summary>
    /// Cover page: the year in large type, the fixed title, the customer name with an honorific
    /// when one is given, and a key/value table of school, contents and creation date.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, BramerelTechoContent c)
    {
        PdfPalette pal = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "断易 年間手帳", $"{c.Year}年\u3000月建・旬空・節入りの一年");
                column.Item().PaddingTop(60f).AlignCenter().Text($"{c.Year}年")
                    .FontSize(54f)
                    .Bold()
                    .FontColor(pal.Navy);
                column.Item().PaddingTop(8f).AlignCenter().Text("断易\u3000年間手帳")
                    .FontSize(20f)
                    .SemiBold()
                    .FontColor(pal.Enji);
                // A blank name skips this item entirely, so no empty line is left above the table.
                if (!string.IsNullOrWhiteSpace(c.CustomerName))
                {
                    column.Item().PaddingTop(30f).AlignCenter().Text(c.CustomerName + " 様")
                        .FontSize(16f);
                }

                // The key column is a fixed 130pt, and the value column takes the remaining width.
                column.Item().PaddingTop(40f).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(130f);
                        cols.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", c.ProfileName);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "収録", "月建（節月）の一覧／月別の日辰・旬空・月建／節入りの日時／メモ欄");
                    // The creation date is the local time at rendering, independent of
                    // content.Year.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// A static explanatory page. Apart from the palette it uses nothing from the content, so it
    /// reads the same for every year and customer.
    /// </summary>
    private static void AddUsagePage(IDocumentContainer container, PdfReportContext ctx, BramerelTechoContent c)
    {
        PdfPalette pal = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "この手帳の使い方", "日辰・旬空・月建の見方");
                column.Item().PaddingTop(14f).Background(pal.Washi).Border(1f).BorderColor(pal.Line)
                    .Padding(14f)
                    .Column(box =>
                    {
                        box.Item().Text("日辰")
                            .FontSize(11f)
                            .SemiBold()
                            .FontColor(pal.Navy);
                        box.Item().PaddingTop(3f).Text("その日の干支です。断易では、爻の地支との生・合・冲・剋で、その日の爻の勢いを測ります。")
                            .FontSize(10f)
                            .LineHeight(1.6f);
                        box.Item().PaddingTop(10f).Text("旬と旬空")
                            .FontSize(11f)
                            .SemiBold()
                            .FontColor(pal.Navy);
                        box.Item().PaddingTop(3f).Text("六十干支を十日ずつに分けたものが旬（甲子旬・甲戌旬・甲申旬・甲午旬・甲辰旬・甲寅旬）です。各旬には干支の組に出てこない2つの地支があり、これが旬空（空亡）です。旬が替わる日は、備考に「◯◯旬のはじまり」と記しています。")
                            .FontSize(10f)
                            .LineHeight(1.6f);
                        box.Item().PaddingTop(10f).Text("月建と節入り")
                            .FontSize(11f)
                            .SemiBold()
                            .FontColor(pal.Navy);
                        box.Item().PaddingTop(3f).Text("月建は暦の月ではなく、十二節の節入りの時刻で切り替わる節月の地支です。たとえば2月は、立春の節入りの前後で月建が変わります。月別ページでは、月の途中に節入りのある日を網掛けにして、節名と時刻を備考に記しています。")
                            .FontSize(10f)
                            .LineHeight(1.6f);
                        box.Item().PaddingTop(10f).Text("日界")
                            .FontSize(11f)
                            .SemiBold()
                            .FontColor(pal.Navy);
                        box.Item().PaddingTop(3f).Text("日の替わりは標準の流派で23時（子初換日）です。この手帳の日辰は暦の日付（0時区切り）で記していますので、23時以降に立てた卦は翌日の日辰で読みます。")
                            .FontSize(10f)
                            .LineHeight(1.6f);
                    });
                column.Item().PaddingTop(14f).Text("※ 吉凶の採点は含みません。占った日の日辰・月建・旬空を調べる手帳としてお使いください。")
                    .FontSize(9f)
                    .FontColor(pal.SubInk)
                    .LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Builds two striped tables: the solar-term months from content.SetsuMonths, and one row per
    /// calendar month from content.Months.
    /// </summary>
    private static void AddYearOverviewPage(IDocumentContainer container, PdfReportContext ctx, BramerelTechoContent c)
    {
        PdfPalette pal = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{c.Year}年の月建（節月）", "十二節の節入りの日時と、各月建の期間");
                column.Item().PaddingTop(8f).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The four fixed columns total 268pt, and the period column takes whatever
                        // width remains.
                        cols.ConstantColumn(54f);
                        cols.ConstantColumn(44f);
                        cols.ConstantColumn(50f);
                        cols.ConstantColumn(120f);
                        cols.RelativeColumn();
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), pal, "月柱", true, 8.6f);
                        BramerelToolPdf.Header(h.Cell(), pal, "月建", true, 8.6f);
                        BramerelToolPdf.Header(h.Cell(), pal, "節", true, 8.6f);
                        BramerelToolPdf.Header(h.Cell(), pal, "節入りの日時", true, 8.6f);
                        BramerelToolPdf.Header(h.Cell(), pal, "この月建の期間", false, 8.6f);
                    });
                    for (int i = 0; i < c.SetsuMonths.Count; i++)
                    {
                        BramerelTechoSetsuRow row = c.SetsuMonths[i];
                        // Odd rows get the Washi tint, so rows 0, 2 and 4 are white and rows 1 and
                        // 3 are tinted.
                        string bg = ((i % 2 == 1) ? pal.Washi : "#FFFFFF");
                        BramerelToolPdf.Body(table.Cell(), pal, bg, row.MonthPillar, 9.4f, bold: true, center: true);
                        BramerelToolPdf.Body(table.Cell(), pal, bg, row.MonthBranch, 9.4f, bold: true);
                        BramerelToolPdf.Body(table.Cell(), pal, bg, row.TermName, 9.4f, bold: true);
                        // The entry column includes the year because the first and last term
                        // months cross into adjacent years. The period column beside it prints
                        // month and day only.
                        BramerelToolPdf.Body(table.Cell(), pal, bg, $"{row.Start:yyyy年M月d日 H時mm分}", 9f, bold: true);
                        // Start and End are printed exactly as supplied, with no adjustment to
                        // either bound.
                        BramerelToolPdf.Body(table.Cell(), pal, bg, $"{row.Start:M月d日 H時mm分}〜{row.End:M月d日 H時mm分}", 8.8f);
                    }
                });
                column.Item().PaddingTop(10f).Text("暦年の初め（1月1日）が属する月建と、年末（12月31日）が属する月建は、前年・翌年にまたがる節月です。")
                    .FontSize(9f)
                    .FontColor(pal.SubInk)
                    .LineHeight(1.5f);
                column.Item().PaddingTop(14f).Text("暦月ごとの月初の月建と節入り")
                    .FontSize(11.5f)
                    .SemiBold()
                    .FontColor(pal.Navy);
                column.Item().PaddingTop(6f).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(40f);
                        cols.ConstantColumn(66f);
                        cols.RelativeColumn();
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), pal, "暦月", true, 8.6f);
                        BramerelToolPdf.Header(h.Cell(), pal, "月初の月建", true, 8.6f);
                        BramerelToolPdf.Header(h.Cell(), pal, "月内の節入り", false, 8.6f);
                    });
                    for (int j = 0; j < c.Months.Count; j++)
                    {
                        BramerelTechoMonth m = c.Months[j];
                        string bg = ((j % 2 == 1) ? pal.Washi : "#FFFFFF");
                        BramerelToolPdf.Body(table.Cell(), pal, bg, $"{m.Month}月", 9f, bold: true, center: true);
                        BramerelToolPdf.Body(table.Cell(), pal, bg, m.StartMonthBranch, 9f, bold: true);
                        // Boundaries are joined with an ideographic space. A month with no
                        // boundaries shows a dash instead of an empty cell.
                        BramerelToolPdf.Body(table.Cell(), pal, bg, (m.TermBoundaries.Count == 0) ? "―" : string.Join("\u3000", m.TermBoundaries), 8.6f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Builds one calendar-month page: a heading with the opening month branch and any term
    /// entries, a table of the ten-day cycles overlapping the month, and a day table with one row
    /// per entry in m.Days.
    /// </summary>
    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, BramerelTechoContent c, BramerelTechoMonth m)
    {
        PdfPalette pal = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // Uses the same boundary list as the overview, joined here with an ideographic
                // comma. An empty list switches the subtitle to a note that no term starts in this
                // month.
                PdfReportComponents.AddHeading(column, ctx, $"{c.Year}年{m.Month}月", "月初の月建は" + m.StartMonthBranch + ((m.TermBoundaries.Count == 0) ? "（月内の節入りなし）" : ("\u3000節入り：" + string.Join("、", m.TermBoundaries))));
                column.Item().PaddingTop(4f).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(60f);
                        cols.ConstantColumn(40f);
                        cols.RelativeColumn();
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), pal, "旬", true, 8f);
                        BramerelToolPdf.Header(h.Cell(), pal, "旬空", true, 8f);
                        BramerelToolPdf.Header(h.Cell(), pal, "この月にかかる期間", false, 8f);
                    });
                    foreach (BramerelTechoXunSegment seg in m.Segments)
                    {
                        BramerelToolPdf.Body(table.Cell(), pal, "#FFFFFF", seg.XunLabel, 8.6f, bold: true, center: true, pad: 2f);
                        BramerelToolPdf.Body(table.Cell(), pal, "#FFFFFF", seg.XunKong, 8.6f, bold: true, pad: 2f);
                        // Only month and day are printed. A segment that began in the previous
                        // month therefore shows that month's number in its From part.
                        BramerelToolPdf.Body(table.Cell(), pal, "#FFFFFF", $"{seg.From.Month}月{seg.From.Day}日〜{seg.To.Month}月{seg.To.Day}日", 8.4f, pad: 2f);
                    }
                });
                // A line height of 1.05 and 2pt vertical padding on every cell keep the day rows
                // compact.
                column.Item().PaddingTop(6f).DefaultTextStyle(x => x.LineHeight(1.05f)).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The five fixed columns total 184pt, and the note column takes the rest.
                        cols.ConstantColumn(26f);
                        cols.ConstantColumn(22f);
                        cols.ConstantColumn(38f);
                        cols.ConstantColumn(34f);
                        cols.ConstantColumn(64f);
                        cols.RelativeColumn();
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), pal, "日", true, 8f);
                        BramerelToolPdf.Header(h.Cell(), pal, "曜", true, 8f);
                        BramerelToolPdf.Header(h.Cell(), pal, "日辰", true, 8f);
                        BramerelToolPdf.Header(h.Cell(), pal, "旬空", true, 8f);
                        BramerelToolPdf.Header(h.Cell(), pal, "月建", true, 8f);
                        BramerelToolPdf.Header(h.Cell(), pal, "備考（節入り・旬のはじまり）", false, 8f);
                    });
                    for (int i = 0; i < m.Days.Count; i++)
                    {
                        BramerelTechoDayRow d = m.Days[i];
                        // A row counts as a term-entry day when its note contains the substring
                        // 入り, compared ordinally. This test is the only trigger for the grey
                        // shading and the centred month branch below.
                        bool isTermEntryDay = d.Note.Contains("入り", StringComparison.Ordinal);
                        // Grey overrides the stripe pattern, so a term-entry day on an odd row is
                        // grey rather than Washi.
                        string bg = (isTermEntryDay ? "#EFEFEF" : ((i % 2 == 1) ? pal.Washi : "#FFFFFF"));
                        // Formats the day number with the invariant culture, independent of the
                        // current thread culture.
                        BramerelToolPdf.Body(table.Cell(), pal, bg, d.Date.Day.ToString(System.Globalization.CultureInfo.InvariantCulture), 8.2f, bold: true, center: true, pad: 2f);
                        // Sunday is drawn in Enji and Saturday in Navy, matched by exact string
                        // comparison. Other weekdays pass null for the color.
                        BramerelToolPdf.Body(table.Cell(), pal, bg, d.Weekday, 8.2f, bold: true, color: (d.Weekday == "日") ? pal.Enji : ((d.Weekday == "土") ? pal.Navy : null), pad: 2f);
                        BramerelToolPdf.Body(table.Cell(), pal, bg, d.DayPillar, 8.4f, bold: true, center: true, pad: 2f);
                        BramerelToolPdf.Body(table.Cell(), pal, bg, d.XunKong, 8.4f, bold: true, pad: 2f);
                        // Centred only on term-entry rows, which sets apart the day on which the
                        // month branch changes.
                        BramerelToolPdf.Body(table.Cell(), pal, bg, d.MonthBranch, 8f, bold: true, center: isTermEntryDay, pad: 2f);
                        BramerelToolPdf.Body(table.Cell(), pal, bg, d.Note, 7.8f, pad: 2f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Closing page with a blank bordered area and a notice. It takes no content, so it is
    /// identical for every year and customer.
    /// </summary>
    private static void AddMemoPage(IDocumentContainer container, PdfReportContext ctx)
    {
        PdfPalette pal = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "メモ", "占った日・立てた卦・気づいたことの記録に");
                // A fixed 520pt height with empty text reserves a blank box for handwritten notes.
                column.Item().PaddingTop(10f).Border(1f).BorderColor(pal.Line)
                    .Height(520f)
                    .Padding(8f)
                    .Text("")
                    .FontSize(10f);
                // The profile's disclaimer is appended directly after the fixed notice, with no
                // separator between them.
                column.Item().PaddingTop(10f).Text("本書の内容を許可なく複製・転載することはご遠慮ください。" + ctx.Profile.Disclaimer)
                    .FontSize(9f)
                    .FontColor(pal.SubInk)
                    .LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
