/*
 * Renders a premium-only PDF that lays out a divination reading's timing candidates over a date
 * range. It writes the file to the requested directory and returns its path, size, page count and
 * a message. Export checks the request and builds one shared PdfReportContext from the profile,
 * trial flag and design theme. It then composes four page sections in a fixed order: a cover
 * summary with per-kind counts, a day-by-day table, the day and month candidate lists, and a
 * closing note. Every section reads only from the same content object and shares page setup,
 * headings and footers through PdfReportComponents. The exporter only renders values already
 * present in the content and computes no candidates itself.
 */
using RenreTix.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using static RenreTix.Pdf.BramerelToolPdf;

namespace RenreTix.Pdf;

/// <summary>目的別択日レポートPDF（プロプレミアム版限定）。</summary>
public sealed class BramerelTakujitsuReportPdfExporter : IBramerelTakujitsuReportPdfExporter
{
    /// <summary>
    /// Premium gate read at the very start of Export. When it is false, no directory is created and
    /// no file is written; the result carries an empty path, zero size and page count, and a notice
    /// in place of the success message.
    /// </summary>
    private static readonly bool IsPremiumBuild = true;

    /// <summary>
    /// Size and page count are measured from the file on disk after GeneratePdf returns, using
    /// FileInfo and CountPages on the same path, not from the in-memory document.
    /// </summary>
    public BramerelTakujitsuPdfResult Export(BramerelTakujitsuPdfRequest request)
    {
        if (!IsPremiumBuild)
        {
            return new BramerelTakujitsuPdfResult(
                "",
                0,
                0,
                DateTimeOffset.Now,
                "目的別択日レポートPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。");
        }
        // A null, empty or whitespace-only output directory throws ArgumentException before any
        // side effect, so no folder or file is created.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Creates any missing folders and does nothing if the directory already exists, so
        // GeneratePdf below always has a target folder.
        Directory.CreateDirectory(request.OutputDirectory);
        // One context is built per export and passed to every section, so all pages use the same
        // palette and page configuration.
        var ctx = CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var content = request.Content;

        // Each section calls container.Page, so every section starts on a new page, and the order
        // of these calls is the order of the pages in the PDF.
        var document = Document.Create(
            container =>
            {
                AddCoverPage(container, ctx, content);
                AddDayTablePage(container, ctx, content);
                AddCandidatePages(container, ctx, content);
                Closing(
                    container,
                    ctx,
                    "ご利用にあたって",
                    "本書は、現在の鑑定（用神）で算出済みの応期候補（値・冲・合・生・旺・填・出旬など）を、" +
                    "日付順に並べ直したものです。候補は用神や動爻が力を得る日・月の目安であり、その日に出来事が起こると断定するものではありません。" +
                    "新たな吉凶の採点は含まれません。大切なご判断は、鑑定結果全体とあわせてお考えください。");
            });
        // The name combines the subject, the start date as yyyyMMdd, the day count and the local
        // time to the second. For example, Days 30 gives a "_30日_" segment, and repeat exports of
        // the same range differ only in the time stamp.
        var baseName =
            $"{content.SubjectName}_目的別択日_{content.From:yyyyMMdd}_{content.Days}日_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        // The whole composed name, including the free-text subject name, goes through
        // MakeSafeFileName before it is joined to the directory.
        var path = Path.Combine(request.OutputDirectory, PdfReportComponents.MakeSafeFileName(baseName));
        document.GeneratePdf(path);
        // The result's timestamp is read after writing, separately from the clock read used in the
        // file name, so the two can differ slightly.
        return new BramerelTakujitsuPdfResult(
            path,
            new FileInfo(path).Length,
            CountPages(path),
            DateTimeOffset.Now,
            $"目的別択日レポート（{Ymd(content.From)}〜{Ymd(content.To)}）を作成しました。");
    }

    /// <summary>表紙：卦・用神と期間内の候補日件数。</summary>
    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        BramerelTakujitsuReportContent content)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(
                    column,
                    ctx,
                    "目的別択日レポート",
                    "現在の鑑定（用神）に対する、応期候補の期間レポート");

                // Key-value table with a fixed 130pt label column; the value column takes the rest
                // of the page width.
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(130);
                        cols.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "鑑定対象", content.SubjectName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "占的", content.PurposeLabel);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "卦", content.HexagramLine);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "用神", content.YongLine);
                    PdfReportComponents.AddKeyValueRow(
                        table, ctx, "対象期間", $"{Ymd(content.From)}〜{Ymd(content.To)}（{content.Days}日間）");
                    // The calculation range (HorizonFrom to HorizonTo) is shown apart from the
                    // report range because they can differ. The day count is
                    // BramerelTakujitsuReportBuilder.HorizonDays, not read from the content.
                    PdfReportComponents.AddKeyValueRow(
                        table, ctx, "応期候補の算出範囲",
                        $"{Ymd(content.HorizonFrom)}〜{Ymd(content.HorizonTo)}（立卦日から{BramerelTakujitsuReportBuilder.HorizonDays}日間の日の候補）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", content.ProfileName);
                    // The creation date is read from the local clock while the page is composed.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(18).Text("期間内の候補日（種別ごと）")
                    .FontSize(12).SemiBold().FontColor(palette.Navy);

                // Three-way choice in priority order. If HasYong is false, that message wins even
                // when KindCounts has entries. Otherwise empty KindCounts gives a no-candidates
                // line, and only non-empty counts produce the table, one row per kind in list
                // order.
                if (!content.HasYong)
                {
                    column.Item().PaddingTop(6)
                        .Text("用神が卦にも伏神にも現れないため、応期候補は算出されていません。")
                        .FontSize(10);
                }
                else if (content.KindCounts.Count == 0)
                {
                    column.Item().PaddingTop(6).Text("この期間に、算出済みの応期候補（日）はありません。")
                        .FontSize(10);
                }
                else
                {
                    column.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(120);
                            cols.ConstantColumn(80);
                            cols.RelativeColumn();
                        });
                        table.Header(h =>
                        {
                            Header(h.Cell(), palette, "種別");
                            Header(h.Cell(), palette, "候補日数");
                            Header(h.Cell(), palette, "意味", false);
                        });
                        foreach (var k in content.KindCounts)
                        {
                            Body(table.Cell(), palette, "#FFFFFF", k.KindLabel, 9.4f, bold: true);
                            Body(table.Cell(), palette, "#FFFFFF", $"{k.Count}日", 9.4f);
                            // The meaning column is looked up from the label text through
                            // KindMeaning; any label it does not list falls back to a generic
                            // phrase.
                            Body(table.Cell(), palette, "#FFFFFF", KindMeaning(k.KindLabel), 8.8f, false);
                        }
                    });
                }

                // Explanation box on a tinted background. It tells the reader that "対象外" rows lie
                // beyond the calculation range, which matches the notes built in the day table.
                column.Item().PaddingTop(14)
                    .Background(palette.Washi)
                    .Border(1)
                    .BorderColor(palette.Line)
                    .Padding(12)
                    .Column(box =>
                    {
                        box.Item().Text("この報告書の見方")
                            .FontSize(11).SemiBold().FontColor(palette.Navy);
                        box.Item().PaddingTop(6).Text(
                            "応期は、用神や動爻が力を得る日・月の候補です。" +
                            "日別一覧では、各日にかかる候補を（種別・根拠爻）で示します。" +
                            $"応期候補は立卦日から{BramerelTakujitsuReportBuilder.HorizonDays}日間を対象に算出するため、それより先の日は" +
                            "「対象外」と表示します（候補がないという意味ではありません）。")
                            .FontSize(9.6f).LineHeight(1.6f);
                    });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>応期候補の種別ごとの意味（PDF向け・短い言い回し）。</summary>
    private static string KindMeaning(string kind) =>
        kind switch
        {
            "値日" => "用神の支と同じ支の日",
            "冲日" => "用神の支を冲する日",
            "合日" => "用神の支と合する日",
            "生日" => "用神を生ずる日",
            "旺日" => "用神が旺ずる日",
            "填実日" => "旬空・月破の支を埋める日",
            "入墓日" => "用神が墓に入る日",
            "墓庫開日" => "墓庫が開く日",
            "冲開日" => "冲によって合・墓が開く日",
            "出旬" => "旬が明ける日",
            _ => "応期規則にあたる日",
        };

    /// <summary>日別一覧：候補の日を淡い地色で示す。</summary>
    private static void AddDayTablePage(
        IDocumentContainer container,
        PdfReportContext ctx,
        BramerelTakujitsuReportContent content)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(
                    column,
                    ctx,
                    "日別一覧",
                    Ymd(content.From) + "〜" + Ymd(content.To) + "　日辰・旬空・月建と応期候補");

                // Line height 1.1 keeps rows compact for long ranges. The five fixed columns take
                // 78+22+36+34+62 = 232pt, and the notes column gets the remaining width.
                column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.1f)).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(78);
                        cols.ConstantColumn(22);
                        cols.ConstantColumn(36);
                        cols.ConstantColumn(34);
                        cols.ConstantColumn(62);
                        cols.RelativeColumn();
                    });
                    table.Header(h =>
                    {
                        Header(h.Cell(), palette, "日付", true, 8.6f);
                        Header(h.Cell(), palette, "曜", true, 8.6f);
                        Header(h.Cell(), palette, "日辰", true, 8.6f);
                        Header(h.Cell(), palette, "旬空", true, 8.6f);
                        Header(h.Cell(), palette, "月建", true, 8.6f);
                        Header(h.Cell(), palette, "応期候補（種別・根拠爻）／節入り", false, 8.6f);
                    });
                    for (var i = 0; i < content.Rows.Count; i++)
                    {
                        var row = content.Rows[i];
                        // A row counts as highlighted when it has any marks, and the highlight
                        // replaces the alternating band. For example, index 3 with marks is gray,
                        // index 3 without marks is Washi, and index 2 without marks is white.
                        var hl = row.Marks.Count > 0;
                        var bg = hl ? "#EFEFEF" : (i % 2 == 1 ? palette.Washi : "#FFFFFF");
                        // The horizon check comes first, so an out-of-range row shows "対象外" even
                        // if its Marks list is not empty. In-range rows join their marks with a
                        // full-width space, and rows without marks get an empty string.
                        var notes = !row.InHorizon
                            ? "対象外（応期候補の算出範囲の外）"
                            : hl ? string.Join("　", row.Marks) : "";
                        if (row.TermNote.Length > 0)
                        {
                            notes = (notes.Length > 0 ? notes + "　" : "") + row.TermNote;
                        }
                        // The date and the day pillar are bold only on highlighted rows, so
                        // candidate days stand out even in grayscale.
                        Body(table.Cell(), palette, bg, $"{row.Date.Month}月{row.Date.Day}日",
                            8.6f, bold: hl);
                        Body(table.Cell(), palette, bg, row.Weekday, 8.6f,
                            center: true,
                            color: row.Weekday == "日" ? palette.Enji : row.Weekday == "土" ? palette.Navy : null);
                        Body(table.Cell(), palette, bg, row.DayPillar, 8.8f, center: true, bold: hl);
                        Body(table.Cell(), palette, bg, row.XunKong, 8.8f, center: true);
                        Body(table.Cell(), palette, bg, row.MonthBranch, 8.2f, center: true);
                        // Out-of-range notes use SubInk to mute them; in-range notes use the
                        // default ink.
                        Body(table.Cell(), palette, bg, notes, 8.2f, false, color: row.InHorizon ? null : palette.SubInk);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>候補日と根拠の一覧（期間内分）。</summary>
    private static void AddCandidatePages(
        IDocumentContainer container,
        PdfReportContext ctx,
        BramerelTakujitsuReportContent content)
    {
        var palette = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(
                    column,
                    ctx,
                    "候補日と根拠",
                    "期間内の応期候補（日）を日付順に、根拠とともに");

                // This page tests DayCandidates, while the cover tests KindCounts. They are
                // separate lists in the content, so the two messages agree only if the content
                // keeps them consistent.
                if (content.DayCandidates.Count == 0)
                {
                    column.Item().PaddingTop(10).Text("この期間に、算出済みの応期候補（日）はありません。")
                        .FontSize(10);
                }
                else
                {
                    column.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(128);
                            cols.ConstantColumn(54);
                            cols.ConstantColumn(54);
                            cols.RelativeColumn();
                        });
                        table.Header(h =>
                        {
                            Header(h.Cell(), palette, "日付");
                            Header(h.Cell(), palette, "種別");
                            Header(h.Cell(), palette, "根拠爻");
                            Header(h.Cell(), palette, "根拠", false);
                        });
                        for (var i = 0; i < content.DayCandidates.Count; i++)
                        {
                            var c = content.DayCandidates[i];
                            // Banding is by index parity from zero: odd rows get Washi and even
                            // rows get white, with no highlight override on this page.
                            var bg = i % 2 == 1 ? palette.Washi : "#FFFFFF";
                            Body(table.Cell(), palette, bg, c.DateLabel, 8.2f, bold: true);
                            Body(table.Cell(), palette, bg, c.KindLabel, 8.4f);
                            Body(table.Cell(), palette, bg, c.SourceLabel, 8.4f);
                            Body(table.Cell(), palette, bg, c.Basis, 8f, false);
                        }
                    });
                }

                // The month section is added only when month candidates exist, and nothing is
                // printed otherwise. Its layout matches the day table, except that the first
                // column is 130pt instead of 128pt and holds a period label.
                if (content.MonthCandidates.Count > 0)
                {
                    column.Item().PaddingTop(14).Text("月の候補（期間にかかるもの）")
                        .FontSize(11.5f).SemiBold().FontColor(palette.Navy);
                    column.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(130);
                            cols.ConstantColumn(54);
                            cols.ConstantColumn(54);
                            cols.RelativeColumn();
                        });
                        table.Header(h =>
                        {
                            Header(h.Cell(), palette, "期間");
                            Header(h.Cell(), palette, "種別");
                            Header(h.Cell(), palette, "根拠爻");
                            Header(h.Cell(), palette, "根拠", false);
                        });
                        for (var i = 0; i < content.MonthCandidates.Count; i++)
                        {
                            var c = content.MonthCandidates[i];
                            var bg = i % 2 == 1 ? palette.Washi : "#FFFFFF";
                            Body(table.Cell(), palette, bg, c.DateLabel, 8f, bold: true);
                            Body(table.Cell(), palette, bg, c.KindLabel, 8.4f);
                            Body(table.Cell(), palette, bg, c.SourceLabel, 8.4f);
                            Body(table.Cell(), palette, bg, c.Basis, 8f, false);
                        }
                    });
                }
            });
            // The footer is attached once per page section, so it repeats on every physical page
            // this section spills onto.
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
