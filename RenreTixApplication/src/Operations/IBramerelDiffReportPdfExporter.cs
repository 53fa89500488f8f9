/*
 * The repeat-customer diff exporter works through a single Export call. Its free-edition refusal
 * text is RenreTixToolMessages.DiffRefused, and PremiumBatchKind.Diff selects it in batches.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// リピーター差分レポート PDF エクスポートの抽象。
    /// 「1 鑑定で完了するやさしい表現」原則に従い、前回結論・今回補足・再掲・再鑑定条件・次回おすすめを記す。
    /// 実装は Infrastructure.Pdf.BramerelDiffReportPdfExporter。
    /// </summary>
    public interface IBramerelDiffReportPdfExporter
    {
        BramerelDiffPdfResult Export(BramerelDiffPdfRequest request);
    }
}
