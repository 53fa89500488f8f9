/*
 * Writes the premium-only rule-set comparison PDF from one BramerelRulesetComparisonContent. Export
 * checks the edition flag and the output folder, builds the shared report context, and composes a
 * cover, a landscape page with every rule-set variant side by side, a page with the 23:30 example
 * when the content has one, and the closing notes. Cells that differ from the standard column are
 * drawn bold in the Enji colour. BizPdf.Save writes the file and gives its size and page count.
 */
using RenreTix.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

/// <summary>
/// 流派比較サマリPDF出力。1 占を流派の軸ごとに組み直した文書を横に並べる。プロプレミアム版限定の有償機能。
/// </summary>
public sealed class BramerelRulesetComparisonPdfExporter : IBramerelRulesetComparisonPdfExporter
{
    /// <summary>
    /// Edition switch read at the start of Export; the non-premium branch returns before any
    /// directory or file is touched.
    /// </summary>
    private static readonly bool IsPremiumBuild = true;

    /// <summary>比較表の行：項目名と、列から値を取り出す関数。</summary>
    private static readonly (string Label, Func<BramerelRulesetColumn, string> Value)[] Rows =
    [
        ("日辰・月建・旬空", c => c.DayLine),
        ("用神", c => c.YongLine),
        ("世爻", c => c.ShiLine),
        ("動変", c => c.MovingLine),
        ("変爻の六親", c => c.ChangedLine),
        ("応期の候補", c => c.TimingLine),
    ];

    public BramerelRulesetPdfResult Export(BramerelRulesetPdfRequest request)
    {
        if (!IsPremiumBuild)
        {
            return new BramerelRulesetPdfResult("", 0, 0, DateTimeOffset.Now, BramerelBusinessMessages.RulesetRefused);
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        var ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var c = request.Content;
        var (path, bytes, pages) = BizPdf.Save(Document.Create(container =>
        {
            AddCover(container, ctx, c);
            AddComparisonPage(container, ctx, "流派の比較", "同じ卦を、流派の軸を1つずつ変えて組み直したもの（標準と違う値を強調）", c.Columns, landscape: true);
            // The example is left out when the builder could not compose it.
            if (c.LateNightExample.Count > 0)
            {
                AddComparisonPage(container, ctx, "［例］日界の違いが出る立卦", "同じ日の23時30分に立卦した場合の、日界23時と日界0時の比較", c.LateNightExample, landscape: false);
            }
            BramerelToolPdf.Closing(container, ctx, "ご利用にあたって",
                "本書は、同じ立卦を流派の設定（日界・旺衰の表示段階・変爻の六親の基準・進退神の組）ごとに組み直し、何が変わり何が変わらないかを並べたものです。"
                + "どの流派が正しいかを決めるものではありません。ご自身が普段使う流派を選ぶ手がかりとしてお使いください。");
        }), request.OutputDirectory, $"{c.SubjectName}_断易流派比較_{BizPdf.Stamp}.pdf");
        return new BramerelRulesetPdfResult(path, bytes, pages, DateTimeOffset.Now,
            $"流派比較PDF（{c.Columns.Count}通り・{pages}頁）を作成しました。");
    }

    // 表紙：立卦の概要と、標準と違いが出た流派の数
    private static void AddCover(IDocumentContainer container, PdfReportContext ctx, BramerelRulesetComparisonContent c)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "流派比較サマリ", "1つの立卦を流派の軸ごとに組み直して並べました");
                column.Item().PaddingTop(20).AlignCenter().Text(c.SubjectName + " 様").FontSize(26).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).Element(e => BizPdf.KeyValueTable(e, ctx,
                [
                    ("立卦日時", $"{c.Moment:yyyy年M月d日 H:mm}"),
                    ("占的", c.PurposeLabel),
                    ("卦", c.HexagramLine),
                    ("比べた流派", $"{c.Columns.Count}通り（先頭が標準）"),
                    ("標準と違う流派", $"{c.DifferentColumnCount}通り"),
                    ("作成日", DateTime.Now.ToString("yyyy年M月d日")),
                ]));
                BizPdf.Note(column, p, "次ページでは、標準の流派と、軸を1つずつ変えた流派を横に並べ、日辰・用神・世爻・動変・変爻の六親・応期の候補を比べています。標準と違う値は色を変えています。違いの出ない流派には、その理由を添えています。", 20);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    // 流派を列に、比較項目を行にした表（最終行は標準との違い）
    private static void AddComparisonPage(IDocumentContainer container, PdfReportContext ctx, string title, string subtitle,
        IReadOnlyList<BramerelRulesetColumn> columns, bool landscape)
    {
        var p = ctx.Palette;
        var standard = columns.FirstOrDefault(x => x.IsStandard);
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            // Set after ConfigurePage so landscape applies to this page only.
            if (landscape) page.Size(PageSizes.A4.Landscape());
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, subtitle);
                column.Item().PaddingTop(8).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(72);
                        foreach (var _ in columns) cols.RelativeColumn();
                    });
                    table.Header(h =>
                    {
                        BramerelToolPdf.Header(h.Cell(), p, "項目", true, 8.4f);
                        foreach (var col in columns) BramerelToolPdf.Header(h.Cell(), p, col.Label, false, 8.4f);
                    });
                    for (var i = 0; i < Rows.Length; i++)
                    {
                        var (label, value) = Rows[i];
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        BramerelToolPdf.Body(table.Cell(), p, bg, label, 8.6f, true, true, null, 4);
                        foreach (var col in columns)
                        {
                            var differs = standard is not null && !col.IsStandard && value(col) != value(standard);
                            BramerelToolPdf.Body(table.Cell(), p, bg, value(col), 8.2f, false, differs, differs ? p.Enji : null, 4);
                        }
                    }
                    BramerelToolPdf.Body(table.Cell(), p, "#FFFFFF", "標準との違い", 8.6f, true, true, null, 4);
                    foreach (var col in columns)
                    {
                        var text = col.IsStandard ? "（比較の基準）"
                            : col.Differences.Count > 0 ? string.Join("\n", col.Differences)
                            : col.SameNote.Length > 0 ? col.SameNote : "標準と同じ結果";
                        BramerelToolPdf.Body(table.Cell(), p, "#FFFFFF", text, 8.2f, false, col.Differences.Count > 0, col.Differences.Count > 0 ? p.Enji : null, 4);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
