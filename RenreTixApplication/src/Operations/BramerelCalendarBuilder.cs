/*
 * Produces one month's table. Build checks the year and month, then for each day from 1 to
 * DaysInMonth calls BramerelToolLabels.DayOf and copies its labels into a row. Screen and saved
 * output both take their rows from this one path.
 */
using RenreTix.Core.Services;

namespace RenreTix.Application.Operations;

/// <summary>暦ツールの月表の決定データ。画面と保存物が共有する。</summary>
public sealed record BramerelCalendarDayRow(DateOnly Date, string Weekday, string DayPillar,
    string XunLabel, string XunKong, string MonthBranch, string TermNote, bool IsXunStart);

public sealed record BramerelCalendarContent(int Year, int Month, string ProfileName,
    IReadOnlyList<BramerelCalendarDayRow> Days)
{
    /// <summary>
    /// Recomputed on every access, keeping only days with a non-empty note and prefixing each with
    /// its month and day, such as 3月5日.
    /// </summary>
    public IReadOnlyList<string> TermNotes => Days
        .Where(d => d.TermNote.Length > 0)
        .Select(d => $"{d.Date.Month}月{d.Date.Day}日 {d.TermNote}")
        .ToList();
}

/// <summary>一か月分の行を作る唯一の経路。画面に映る行と保存される行がずれないよう、ここから出す。</summary>
public static class BramerelCalendarBuilder
{
    public const int MinYear = 1901;
    public const int MaxYear = 2099;

    /// <summary>指定月の日ごとの表。</summary>
    public static BramerelCalendarContent Build(int year, int month, IBramerelCalendar calendar,
        BramerelMasters? masters = null, string profileName = "卜筮正宗＋増刪卜易（標準）")
    {
        if (month is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(month));
        // Both ranges are checked before any calendar call, so bad input throws before any row is
        // built.
        if (year is < MinYear or > MaxYear) throw new ArgumentOutOfRangeException(nameof(year));
        var m = masters ?? BramerelMasters.Default;
        var days = new List<BramerelCalendarDayRow>();
        var count = DateTime.DaysInMonth(year, month);
        for (var d = 1; d <= count; d++)
        {
            var date = new DateOnly(year, month, d);
            var info = BramerelToolLabels.DayOf(date, calendar, m);
            // IsXunStart is true when the sexagenary index is a multiple of ten; index 10 gives
            // true and index 13 gives false. This matches the start index that XunLabel names.
            days.Add(new BramerelCalendarDayRow(date, BramerelToolLabels.Weekday(date),
                info.DayPillar.ToString(), info.XunLabel, info.XunKong, info.MonthBranch,
                info.TermNote, info.DayPillar.SexagenaryIndex % 10 == 0));
        }
        return new BramerelCalendarContent(year, month, profileName, days);
    }
}
