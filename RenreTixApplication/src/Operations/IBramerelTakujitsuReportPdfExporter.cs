/*
 * One Export call produces one date-selection sheet. When the free edition calls this feature,
 * RenreTixToolMessages.TakujitsuRefused is the text returned instead.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 目的別択日レポート PDF の抽象（断易専用・プロ限定・既定 OFF）。
    /// 目的（就任/契約/婚礼等）×月範囲で宜しさを並べた 1 ページ提示シートを出力する。
    /// 実装は Infrastructure.Pdf.BramerelTakujitsuReportPdfExporter（PdfSharp 再利用）。
    /// </summary>
    public interface IBramerelTakujitsuReportPdfExporter
    {
        BramerelTakujitsuPdfResult Export(BramerelTakujitsuPdfRequest request);
    }
}
