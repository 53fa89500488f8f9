/*
 * Assembles a year's handbook. Build checks the year, has BuildMonth build twelve day tables, and
 * lists the solar-term months that overlap the calendar year. BuildMonth walks every day of one
 * month and takes that day's pillar, void branches, cycle label and term note from
 * BramerelToolLabels.DayOf. It groups runs of days that share a cycle label into segments. Nothing
 * is shared between calls except the calendar and masters passed in.
 */
using RenreTix.Core.Domain;
using RenreTix.Core.Services;

namespace RenreTix.Application.Operations;

/// <summary>手帳（Techo）の暦下地と日盤を組む。節月の表と 12 か月の日盤を与える。</summary>
public static class BramerelTechoBuilder
{
    /// <summary>
    /// 年の手帳を組む。節月（節入りで切った月）の表と、各月の日盤を与える。
    /// </summary>
    public static BramerelTechoContent Build(
        int year,
        string customerName,
        IBramerelCalendar calendar,
        BramerelMasters? masters = null,
        string profileName = "卜筮正宗＋増刪卜易（標準）")
    {
        // Only years 1901 through 2099 inclusive are accepted; any other year throws before the
        // calendar is queried.
        if (year is < BramerelCalendarBuilder.MinYear or > BramerelCalendarBuilder.MaxYear)
            throw new ArgumentOutOfRangeException(nameof(year));
        var m = masters ?? BramerelMasters.Default;
        var months = Enumerable.Range(1, 12).Select(mo => BuildMonth(year, mo, calendar, m)).ToList();
        // 年初から 14 本の節月を出し、その年にかかる区間だけに限る。
        var jan1 = new DateTime(year, 1, 1, 0, 0, 0);
        var nextJan1 = jan1.AddYears(1);
        // The filter keeps a term month whose span crosses the year edge, such as one that begins
        // before January 1 and ends after it.
        var setsu = calendar.Months(jan1, 14)
            .Where(s => s.End > jan1 && s.Start < nextJan1)
            .Select(s => new BramerelTechoSetsuRow(
                s.Pillar.ToString(),
                BramerelGlyphs.Kanji(s.Pillar.Branch) + "月",
                s.TermName,
                s.Start,
                s.End))
            .ToList();
        return new BramerelTechoContent(year, customerName, profileName, setsu, months);
    }

    /// <summary>月の日盤を組む。各行に日付・曜日・日辰・旬空・月支・注（節入り・旬のはじまり）を載せる。</summary>
    public static BramerelTechoMonth BuildMonth(int year, int month, IBramerelCalendar calendar, BramerelMasters masters)
    {
        var start = new DateOnly(year, month, 1);
        var end = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        var rows = new List<BramerelTechoDayRow>();
        var notes = new List<string>();
        var segments = new List<BramerelTechoXunSegment>();
        string? curXun = null;
        var segStart = start;
        string segKong = "";
        string segLabel = "";
        for (var d = start; d <= end; d = d.AddDays(1))
        {
            var c = BramerelToolLabels.DayOf(d, calendar, masters);
            var parts = new List<string>();
            if (c.TermNote.Length > 0) { parts.Add(c.TermNote); notes.Add($"{d.Month}月{d.Day}日 {c.TermNote}"); }
            // A day whose sexagenary index is divisible by ten, such as 0, 10 or 20, opens a new
            // ten-day cycle, so its row gets a start note.
            if (c.DayPillar.SexagenaryIndex % 10 == 0) parts.Add(c.XunLabel + "はじまり");
            rows.Add(new BramerelTechoDayRow(d, BramerelToolLabels.Weekday(d), c.DayPillar.ToString(), c.XunKong, c.MonthBranch, string.Join("　", parts)));
            // On the first day curXun is null, so a segment is only opened there, not closed.
            if (curXun != c.XunLabel)
            {
                if (curXun is not null) segments.Add(new BramerelTechoXunSegment(segLabel, segKong, segStart, d.AddDays(-1)));
                curXun = c.XunLabel;
                segStart = d;
                segKong = c.XunKong;
                segLabel = c.XunLabel;
            }
        }
        // The month always has at least one day, so this closes the last open segment at the
        // month's final day.
        segments.Add(new BramerelTechoXunSegment(segLabel, segKong, segStart, end));
        // The month label comes from the branch in force at midnight on the 1st, even if a term
        // starts later that month.
        var hd = calendar.Header(start.ToDateTime(new TimeOnly(0, 0)), DayBoundaryMode.LateZiNextDay);
        var label = BramerelGlyphs.Kanji(hd.MonthBranch) + "月";
        return new BramerelTechoMonth(month, start, end, label, notes, segments, rows);
    }
}
