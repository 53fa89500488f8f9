/*
 * Composes the whole kit as one QuestPDF document by calling the same page builders twice: once
 * with answers hidden for the student half, and again with answers shown for the instructor half.
 * Export checks the request first. It then builds one shared context, which carries the palette
 * and page setup every builder uses. Each builder starts its own page flow. The FAQ and quiz
 * builders add nothing when their lists are empty. BizPdf.Save writes the file and returns its
 * path, size and page count, which go straight into the result.
 */
using RenreTix.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

public sealed class BramerelLecturerKitPdfExporter : ILecturerKitPdfExporter
{
    /// <summary>
    /// Printed on both covers, so it appears once in each half.
    /// </summary>
    private const string UsageNote = "※ 本教材は受講生への配布可。教材そのものの転売はご遠慮ください。";

    /// <summary>
    /// Needs a non-blank output directory and at least one step, and otherwise throws
    /// ArgumentException naming the request. The FAQ and quiz may be empty; their sections are then
    /// simply left out.
    /// </summary>
    public LecturerKitPdfResult Export(LecturerKitPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        if (request.Steps.Count == 0)
        {
            throw new ArgumentException("Steps are required.", nameof(request));
        }

        // One context serves every page in both halves, so the whole PDF shares one profile, trial
        // setting and design theme.
        var ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);

        // Any level other than Intermediate is labelled 初級. The label feeds the covers, the file name
        // and the result message.
        var levelLabel = request.Level == LecturerKitLevel.Intermediate ? "中級" : "初級";
        // Counts masked steps whatever the reveal setting. For example, 3 masked steps out of 8
        // give 3 on both covers, in the message and in the result.
        var maskedCount = request.Steps.Count(s => s.IsMasked);

        // Pages follow call order, so the student half comes first. The FAQ appears only in the
        // instructor half, between the revealed steps and the quiz answers.
        var document = Document.Create(container =>
        {
            // 資料1：受講生用（穴埋め・答えなし）
            AddCover(container, ctx, request, levelLabel, maskedCount, isAnswerHalf: false);
            AddSteps(container, ctx, request, reveal: false);
            AddQuiz(container, ctx, request, reveal: false);

            // 資料2：講師用（母教材を完全収録・全答え）
            AddCover(container, ctx, request, levelLabel, maskedCount, isAnswerHalf: true);
            AddSteps(container, ctx, request, reveal: true);
            AddFaq(container, ctx, request);
            AddQuiz(container, ctx, request, reveal: true);
        });

        // The file name joins the label, the moment to the minute, the level and BizPdf.Stamp. The
        // page count returned covers both halves.
        var (path, bytes, pages) = BizPdf.Save(
            document,
            request.OutputDirectory,
            $"{request.MaterialLabel}_{request.Moment:yyyyMMdd_HHmm}_{levelLabel}_{BizPdf.Stamp}_講師キット.pdf");

        return new LecturerKitPdfResult(
            path, bytes, pages, maskedCount, DateTimeOffset.Now,
            $"講師キットPDF（{levelLabel}・穴埋め{maskedCount}箇所・{pages}頁）を作成しました。");
    }

    private static void AddCover(IDocumentContainer container, PdfReportContext ctx,
        LecturerKitPdfRequest request, string levelLabel, int maskedCount, bool isAnswerHalf)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "断易\u3000講師キット",
                    isAnswerHalf ? "解答編（講師用）" : "ワークシート（受講生用）");

                // The creation date uses the local clock at export time. request.Moment is
                // separate and dates only the hexagram cast shown on the line above.
                column.Item().PaddingTop(20).Element(e => BizPdf.KeyValueTable(e, ctx,
                [
                    ("教材ラベル", request.MaterialLabel),
                    ("題材の卦", $"{request.Moment:yyyy年M月d日 H時mm分}の立卦"),
                    ("穴埋めレベル", levelLabel + (request.Level == LecturerKitLevel.Beginner
                        ? "（宮と卦次・世応の位置・月建日辰旬空の起点を伏せる）" : "（全手順の結論を伏せる）")),
                    ("穴埋め箇所数", $"{maskedCount}箇所"),
                    ("作成日", $"{DateTime.Now:yyyy年M月d日}")
                ]));

                // The name and date write-in lines are printed on the student cover only.
                if (!isAnswerHalf)
                {
                    column.Item().PaddingTop(28).Text("氏名\u3000＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿")
                        .FontSize(11);
                    column.Item().PaddingTop(10).Text("受講日\u3000\u3000\u3000\u3000年\u3000\u3000月\u3000\u3000日")
                        .FontSize(11);
                }

                column.Item().PaddingTop(30).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(
                    isAnswerHalf
                        ? "この解答編は講師の採点用です。受講生にお渡しの際は、答え合わせの段階でご利用ください。"
                        : "各手順の「結論」の空欄（＿）を、根拠・導出のヒントを参考に埋めてください。空欄以外の内容は手がかりとしてそのまま使えます。")
                    .FontSize(9.6f).LineHeight(1.6f);

                column.Item().PaddingTop(16).Text(UsageNote).FontSize(8.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Every step goes into one page definition, and QuestPDF flows the column onto further pages
    /// as needed.
    /// </summary>
    private static void AddSteps(IDocumentContainer container, PdfReportContext ctx,
        LecturerKitPdfRequest request, bool reveal)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "装卦の根拠\u3000穴埋めワークシート",
                    (reveal ? "解答つき。" : "") +
                    "手順ごとに、根拠（なぜ）・導出（実際の手順）を確認し、結論の空欄を埋めてください");

                foreach (var step in request.Steps)
                {
                    // Only a masked step in the student half shows a blank. Unmasked steps print
                    // their result in both halves and act as clues.
                    var showBlank = step.IsMasked && !reveal;

                    // ShowEntire keeps a step's title, rule, derivation and conclusion together,
                    // moving the whole block to the next page rather than splitting it.
                    column.Item().PaddingTop(6).ShowEntire().Column(block =>
                    {
                        block.Item().Text("手順" + step.No + "．" + step.Title)
                            .FontSize(11.2f).SemiBold().FontColor(p.Navy);
                        block.Item().PaddingTop(3).Text("根拠\u3000" + step.Rule)
                            .FontSize(9.2f).LineHeight(1.5f).FontColor(p.SubInk);
                        block.Item().PaddingTop(2).Background(p.Washi).Padding(4)
                            .Text("導出\u3000" + step.Derivation)
                            .FontSize(8.8f).LineHeight(1.4f).FontColor(p.Ink);
                        block.Item().PaddingTop(3).Text(
                                "結論\u3000" + (showBlank
                                    ? "\u3000＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿＿\u3000"
                                    : step.Result))
                            .FontSize(9.4f).SemiBold().LineHeight(1.5f)
                            .FontColor(step.IsMasked && reveal ? p.Enji : p.Ink);
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Called only for the instructor half. With no FAQ entries it adds no page at all.
    /// </summary>
    private static void AddFaq(IDocumentContainer container, PdfReportContext ctx,
        LecturerKitPdfRequest request)
    {
        if (request.Faq.Count == 0)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "用語Q&A（参考資料）",
                    $"{request.Faq.Count}問\u3000受講生からの質問対応にそのままご活用いただけます");

                foreach (var f in request.Faq)
                {
                    column.Item().PaddingTop(9).ShowEntire().Column(block =>
                    {
                        block.Item().Text("Q．" + f.Question)
                            .FontSize(10.2f).SemiBold().FontColor(p.Navy);
                        block.Item().PaddingTop(3).Text("A．" + f.Answer)
                            .FontSize(9.2f).LineHeight(1.5f).FontColor(p.Ink);
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddQuiz(IDocumentContainer container, PdfReportContext ctx,
        LecturerKitPdfRequest request, bool reveal)
    {
        // With no quiz it adds no page in either half, so the total page count drops by at least
        // two.
        if (request.Quiz.Count == 0)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, reveal ? "練習問題\u3000解答" : "練習問題",
                    $"{request.Quiz.Count}問\u30004択形式");

                foreach (var q in request.Quiz)
                {
                    column.Item().PaddingTop(11).ShowEntire().Column(block =>
                    {
                        block.Item().Text("問" + q.No + "．" + q.Question)
                            .FontSize(10.4f).SemiBold().FontColor(p.Navy);

                        foreach (var choice in q.Choices)
                        {
                            // The correct-answer marker shows only when revealing. Every choice
                            // flagged correct is marked, so a question with two flagged choices
                            // shows two markers.
                            var isAnswer = reveal && choice.IsCorrect;
                            block.Item().PaddingTop(2).PaddingLeft(10).Text(
                                    choice.Label + "\u3000" + choice.Text + (isAnswer ? "\u3000←正解" : ""))
                                .FontSize(9.4f).FontColor(isAnswer ? p.Enji : p.Ink);
                        }

                        // Explanations are printed only in the answer half; the student half shows
                        // the question and choices alone.
                        if (reveal)
                        {
                            block.Item().PaddingTop(4).Text("解説\u3000" + q.Explanation)
                                .FontSize(8.8f).FontColor(p.SubInk).LineHeight(1.5f);
                        }
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
