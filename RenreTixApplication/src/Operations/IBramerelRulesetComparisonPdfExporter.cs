/*
 * The application layer depends only on this one-method contract. A comparison request goes in, a
 * BramerelRulesetPdfResult comes back, and all PDF drawing stays in the implementation.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 断易流派比較サマリ PDF エクスポートの抽象。
    /// 1 占に対して旧書/当代実用/現代/両ビューを並べた比較図と、次回にやさしい流派を提示する。
    /// 実装は Infrastructure.Pdf.BramerelRulesetComparisonPdfExporter（Infrastructure.PdfSharp の BramerelPdfKit 再利用）。
    /// </summary>
    public interface IBramerelRulesetComparisonPdfExporter
    {
        BramerelRulesetPdfResult Export(BramerelRulesetPdfRequest request);
    }
}
