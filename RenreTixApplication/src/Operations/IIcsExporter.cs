
namespace RenreTix.Application.Operations
{
    /// <summary>
    /// ICS（iCalendar）機能納品物の書出し抽象。
    /// カレンダアプリに取り込める .ics 文字列を生成する。
    /// </summary>
    public interface IIcsExporter
    {
        /// <summary>
        /// イベントを含む ICS を書き出す。
        /// </summary>
        IcsExportResult Export(IcsExportRequest request);
    }
}
