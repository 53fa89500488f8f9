
namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 断易占断前提シート PDF の抽象。
    /// 記入式シートを専門版の体裁でエクスポートできる。
    /// 実装は Infrastructure.PdfSharp の BramerelPrepSheetPdfExporter。
    /// </summary>
    public interface IPrepSheetPdfExporter
    {
        /// <summary>
        /// 占断前提シートを記入式で出力する。
        /// </summary>
        PrepSheetPdfResult Export(PrepSheetPdfRequest request);
    }
}
