
namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 追跡センター PDF の抽象。
    /// 実装は Infrastructure.Pdf.FollowUpCenterPdfExporter。
    /// </summary>
    public interface IFollowUpCenterPdfExporter
    {
        /// <summary>
        /// 追跡センター PDF を書き出す。
        /// </summary>
        FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request);
    }
}
