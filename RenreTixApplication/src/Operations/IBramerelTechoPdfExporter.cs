/*
 * The yearly planner exporter's free-edition refusal text is RenreTixToolMessages.TechoRefused,
 * and PremiumBatchKind.Techo selects it in batches.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 年間手帳 PDF の抽象（断易・プロ限定・既定 OFF）。
    /// 12ヶ月×月次深掘りの要点を手帳として出力する。実装は Infrastructure.Pdf.BramerelTechoPdfExporter。
    /// </summary>
    public interface IBramerelTechoPdfExporter
    {
        BramerelTechoPdfResult Export(BramerelTechoPdfRequest request);
    }
}
