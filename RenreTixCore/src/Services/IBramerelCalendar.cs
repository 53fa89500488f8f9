using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>
/// 干支暦のサービス。
/// </summary>
public interface IBramerelCalendar
{
    /// <summary>暦のヘッダ一式（年月日時）。</summary>
    CalendarHeader Header(DateTime momentJst, DayBoundaryMode dayBoundary);

    /// <summary>日干支が切り替わる日付（夜子時で翌日扱い）。</summary>
    DateTime EffectiveDate(DateTime momentJst, DayBoundaryMode dayBoundary);

    /// <summary>その日付の日干支。</summary>
    GanZhi DayPillarOfDate(DateTime date);

    /// <summary>momentJst から count ヶ月分の月の区間を返す。</summary>
    IReadOnlyList<MonthSpan> Months(DateTime momentJst, int count);
}
