/*
 * Loads and saves the print layout settings as one object. The contract offers no partial update.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 印刷レイアウト設定の永続ストア抽象（フォルダから切り離す）。
    /// </summary>
    public interface IReportLayoutStore
    {
        ReportLayoutSettings Load();
        void Save(ReportLayoutSettings settings);
    }
}
