/*
 * The caller builds a monthly-deep request, calls Export once and reads the outcome from the
 * returned result. PremiumBatchKind.Monthly selects this output in premium batches.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 断易・月次深掘り PDF エクスポートの抽象（プロ限定・既定 OFF）。
    /// 暦ごよみ×動変が重なる旬目安・守り週注意週・月次深掘りを断易三本柱の 1 期間に圧縮した
    /// 顧客提示専用シートを描く。実装は Infrastructure.Pdf.BramerelMonthlyDeepPdfExporter。
    /// </summary>
    public interface IBramerelMonthlyDeepPdfExporter
    {
        BramerelMonthlyDeepPdfResult Export(BramerelMonthlyDeepPdfRequest request);
    }
}
