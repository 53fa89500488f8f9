/*
 * The calendar PDF exporter takes one request and returns one result. When the free edition calls
 * this feature, it shows RenreTixToolMessages.CalendarRefused instead.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 断易暦 PDF エクスポートの抽象。
    /// 実装は Infrastructure.Pdf の BramerelCalendarPdfExporter。
    /// 1 日 = 卦表示は "日 + 月 + 年" と "月 + 年" の 2 系統で出力可能。
    /// </summary>
    public interface IBramerelCalendarPdfExporter
    {
        BramerelCalendarPdfResult Export(BramerelCalendarPdfRequest request);
    }
}
