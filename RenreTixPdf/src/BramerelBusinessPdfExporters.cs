/*
 * Builds PDF reports with QuestPDF and hands each finished document to BizPdf.Save, which returns
 * the file name, bytes and page count used in the result object. The family exporter always adds a
 * cover and a closing page. Its score matrix and per-pair reading pages are added only when at
 * least two members are present. Both the matrix and the pair pages read the same Pairs list,
 * which is expected to hold each unordered pair of member indexes once, with IndexA below IndexB.
 * The mail exporter puts its greeting, body, closing and disclaimer into one flowing page
 * definition.
 */
using System.Globalization;
using RenreTix.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

/// <summary>家族相性マトリクスをPDF化する（総合の相性鑑定＝占的が同じ卦を根拠にした得点の表と、組合せごとの読みの詳細）。</summary>
public sealed class BramerelFamilyMatrixPdfExporter : IBramerelFamilyMatrixPdfExporter
{
    public BramerelFamilyPdfResult Export(BramerelFamilyPdfRequest request)
    {
        // Rejects a blank directory before any layout work, so no partial document is built.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        var ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var content = request.Content;
        var (fileName, bytes, pages) = BizPdf.Save(Document.Create(container =>
        {
            AddCover(container, ctx, content);
            // With fewer than two members there are no pairs to show, so the document is only the
            // cover (carrying a notice) plus the closing page.
            if (content.Members.Count >= 2)
            {
                AddMatrix(container, ctx, content);
                AddPairDetails(container, ctx, content);
            }

            // The closing page is added even in the fewer-than-two case, so every output has at
            // least a cover and closing text.
            BramerelToolPdf.Closing(
                container,
                ctx,
                "ご利用にあたって",
                "家族相性マトリクスは、ご家族おひとりずつの組合せを、既存の相性鑑定（占的＝相性で立てた卦の世応・用神・合冲の読み）で並べた資料です。"
                + "得点は本ソフト独自の目安で、関係の良し悪しを決めつけるものではありません。お互いの関わり方を考えるヒントとしてお使いください。"
                + "同じ組合せ・同じ日であれば、同じ卦・同じ結果になります。");
        }), request.OutputDirectory, $"家族相性マトリクス_{content.Moment:yyyyMMdd}_{BizPdf.Stamp}.pdf");
        // The message branches on the same two-member threshold as the layout, so the reported
        // text matches what was rendered; the pair count is whatever the content supplied.
        return new BramerelFamilyPdfResult(
            fileName,
            bytes,
            pages,
            content.Pairs.Count,
            DateTimeOffset.Now,
            content.Members.Count < 2
                ? "家族相性マトリクスには2名以上の登録が必要です（案内のみのPDFを作成しました）。"
                : $"家族相性マトリクスPDF（{content.Members.Count}名・{content.Pairs.Count}組・{pages}頁）を作成しました。");
    }

    /// <summary>
    /// Any value other than Male or Female, including undefined enum values, falls back to the
    /// unspecified label.
    /// </summary>
    private static string GenderLabel(Gender g) => g switch { Gender.Male => "男性", Gender.Female => "女性", _ => "未指定" };

    private static void AddCover(IDocumentContainer container, PdfReportContext ctx, BramerelFamilyMatrixContent c)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "家族相性マトリクス", "ご家族おひとりずつの組合せを一覧にしました");
                // Returning here exits only the column lambda, so the footer below is still added
                // to the cover page.
                if (c.Members.Count < 2)
                {
                    BizPdf.Note(column, p, "家族相性マトリクスには、顧客として登録されたご家族が2名以上必要です。顧客管理でご家族を登録してから、もう一度作成してください。", 20);
                    return;
                }
                column.Item().PaddingTop(20).Element(e => BizPdf.KeyValueTable(e, ctx,
                [
                    ("対象", $"{c.Members.Count}名（{c.Pairs.Count}組）"),
                    ("基準日", $"{c.Moment:yyyy年M月d日}"),
                    ("使用流派", c.ProfileName),
                    ("読み方", "二人の組合せごとに、日付から決まる再現用の銅貨法で立卦し、占的＝相性（一覧の先の方が占う本人、後の方がお相手＝応爻）として世応を読みます"),
                    ("行列の数字", "「家族」テーマの得点（0〜100・本ソフト独自の目安）"),
                    ("作成日", DateTime.Now.ToString("yyyy年M月d日"))
                ]));
                // 対象者の一覧（番号がマトリクスの行・列と対応）
                column.Item().PaddingTop(16).Text("ご家族").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(30);
                        cols.RelativeColumn(2);
                        cols.RelativeColumn(1);
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), p, "№", true, 8.6f);
                        BramerelToolPdf.Header(h.Cell(), p, "お名前", false, 8.6f);
                        BramerelToolPdf.Header(h.Cell(), p, "性別（用神の決まり方に使用）", true, 8.6f);
                    });
                    // The 1-based number shown here follows Members order, which is the same order
                    // used for the matrix rows and columns.
                    for (var i = 0; i < c.Members.Count; i++)
                    {
                        var m = c.Members[i];
                        // Odd indexes get the washi background, so with members 0,1,2 only the
                        // second row is tinted.
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        BramerelToolPdf.Body(table.Cell(), p, bg, (i + 1).ToString(CultureInfo.InvariantCulture), 9f, center: true, pad: 3);
                        BramerelToolPdf.Body(table.Cell(), p, bg, m.DisplayName, 9.4f, bold: true, pad: 3);
                        BramerelToolPdf.Body(table.Cell(), p, bg, GenderLabel(m.Gender), 9f, center: true, pad: 3);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddMatrix(IDocumentContainer container, PdfReportContext ctx, BramerelFamilyMatrixContent c)
    {
        var p = ctx.Palette;
        // The table is n by n plus a name column, and each off-diagonal cell needs a pair entry.
        var n = c.Members.Count;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            // Set after ConfigurePage so landscape is the size in effect for this page only; the
            // other pages keep their configured size.
            page.Size(PageSizes.A4.Landscape()); // 人数が増えた時に見切れないよう横向きに
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "家族相性マトリクス", "「家族」テーマの得点（0〜100・独自の目安）と帯");
                column.Item().PaddingTop(8).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The name column is 1.4 times as wide as each score column, and one
                        // relative column is added per member.
                        cols.RelativeColumn(1.4f);
                        for (var i = 0; i < n; i++)
                        {
                            cols.RelativeColumn();
                        }
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), p, "お名前", false, 8.6f);
                        foreach (var m in c.Members)
                        {
                            BramerelToolPdf.Header(h.Cell(), p, m.DisplayName, true, 8.6f);
                        }
                    });
                    // Rows and columns both walk Members by index, so cell (row, col) and cell
                    // (col, row) show the same pair.
                    for (var row = 0; row < n; row++)
                    {
                        BramerelToolPdf.Body(table.Cell(), p, p.Washi, c.Members[row].DisplayName, 9f, false, true, p.Navy, 6);
                        for (var col = 0; col < n; col++)
                        {
                            // A member is not paired with themselves, so the diagonal shows a dash
                            // on a grey background instead of a score.
                            if (row == col)
                            {
                                BramerelToolPdf.Body(table.Cell(), p, "#F3F3F1", "―", 9f, center: true, pad: 6);
                            }
                            else
                            {
                                // Normalising to (smaller, larger) index matches the IndexA <
                                // IndexB form of Pairs; for example, cell (2,0) looks up the pair
                                // with IndexA 0 and IndexB 2.
                                var key1 = Math.Min(row, col);
                                var key2 = Math.Max(row, col);
                                // First throws if no pair with these indexes exists, so Pairs must
                                // cover every member combination; four members need six pairs.
                                var pair = c.Pairs.First(x => x.IndexA == key1 && x.IndexB == key2);
                                BramerelToolPdf.Body(
                                    table.Cell(), p, "#FFFFFF",
                                    $"{pair.FamilyScore}\n{pair.FamilyBand}",
                                    9.4f, center: true, pad: 6);
                            }
                        }
                    }
                });
                // The band thresholds in this note describe FamilyBand as it arrives in the
                // content; this code does not compute the band from the score.
                column.Item().PaddingTop(10).Text("表は左右対称です（同じ二人の組合せは同じ卦・同じ得点）。高め／中程度／控えめの帯は、得点を70以上・45以上・45未満で分けたものです。")
                    .FontSize(9f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddPairDetails(IDocumentContainer container, PdfReportContext ctx, BramerelFamilyMatrixContent c)
    {
        var p = ctx.Palette;
        // All pairs share one page definition, and QuestPDF continues the content onto as many
        // pages as it needs.
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "組ごとの読み", "二人の卦の世応と、テーマ別の得点");
                foreach (var pair in c.Pairs)
                {
                    // ShowEntire keeps each pair's block from being split across pages, so a block
                    // that does not fit moves whole to the next page.
                    column.Item().PaddingTop(10).ShowEntire().Column(block =>
                    {
                        block.Item().Text($"{pair.NameA} ＆ {pair.NameB}　家族 {pair.FamilyScore}（{pair.FamilyBand}）／総合 {pair.TotalScore}")
                            .FontSize(10.6f).SemiBold().FontColor(p.Navy);
                        block.Item().PaddingTop(2).Text(pair.HexagramLine + "　世応：" + pair.ShiYingLabel)
                            .FontSize(9.4f).FontColor(p.Enji);
                        // Each theme score appears as label and number, joined with full-width
                        // spaces in the order the Scores list gives.
                        block.Item().PaddingTop(2).Text(string.Join("　", pair.Scores.Select(s => $"{s.Label} {s.Score}")))
                            .FontSize(9f).FontColor(p.SubInk);
                        // Empty or whitespace-only readings are skipped entirely, so no blank
                        // paragraph with padding is left behind.
                        if (!string.IsNullOrWhiteSpace(pair.ShiYingText))
                        {
                            block.Item().PaddingTop(2).Text(pair.ShiYingText).FontSize(9.2f).LineHeight(1.5f);
                        }
                        if (!string.IsNullOrWhiteSpace(pair.BranchText))
                        {
                            block.Item().PaddingTop(2).Text(pair.BranchText).FontSize(9.2f).LineHeight(1.5f);
                        }
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}

/// <summary>メール鑑定パック（テーマ×長文）をPDF化する。</summary>
public sealed class BramerelMailReadingPdfExporter : IMailReadingPdfExporter
{
    public MailReadingPdfResult Export(MailReadingPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Passing null as the theme id lets CreateContext pick its own default design for mail
        // readings.
        var ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, null);
        var p = ctx.Palette;
        var (fileName, bytes, pages) = BizPdf.Save(Document.Create(container =>
        {
            // The single page definition lets long body text flow onto further pages, and each
            // page repeats the footer.
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx, request.CustomerName + " 様　メール鑑定", "テーマ：" + request.CategoryLabel);
                    column.Item().PaddingTop(12).Text(request.Greeting).FontSize(10.2f).LineHeight(1.65f);
                    column.Item().PaddingTop(14).Text(request.DraftBody).FontSize(10f).LineHeight(1.65f);
                    column.Item().PaddingTop(14).Text(request.Closing).FontSize(10.2f).LineHeight(1.65f);
                    column.Item().PaddingTop(14).Text(request.Disclaimer).FontSize(8.8f).LineHeight(1.5f).FontColor(p.SubInk);
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }), request.OutputDirectory, $"メール鑑定_{request.CustomerName}_{request.CategoryLabel}_{BizPdf.Stamp}.pdf");
        return new MailReadingPdfResult(
            fileName,
            bytes,
            pages,
            request.DraftBody.Length,
            DateTimeOffset.Now,
            $"メール鑑定パックPDF（{request.CategoryLabel}・本文{request.DraftBody.Length}字・{pages}頁）を作成しました。");
    }
}
