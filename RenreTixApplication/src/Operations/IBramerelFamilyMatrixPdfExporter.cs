/*
 * A single-method boundary lets the application layer ask for the relationship matrix PDF without
 * depending on any PDF library, which stays in infrastructure.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 係り占い対応表 PDF の抽象（断易専用・プロ限定・既定 OFF）。
    /// 家族 / 相手 / 取引先の係り六神と各爻の蔵を 2 次元マトリクスで 1 ページに俯瞰する。
    /// 実装は Infrastructure.Pdf.BramerelFamilyMatrixPdfExporter。
    /// </summary>
    public interface IBramerelFamilyMatrixPdfExporter
    {
        BramerelFamilyPdfResult Export(BramerelFamilyPdfRequest request);
    }
}
