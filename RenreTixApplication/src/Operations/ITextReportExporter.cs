
namespace RenreTix.Application.Operations
{
    /// <summary>
    /// TXT / RTF レポートのエクスポートを、
    /// フォルダ・Web 依存から切り離した抽象として提供する。
    /// </summary>
    public interface ITextReportExporter
    {
        /// <summary>リクエストに従い、物理形式（TXT または RTF）のレポートを出力する。</summary>
        TextReportExportResult Export(TextReportExportRequest request);
    }
}
