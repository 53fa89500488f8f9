/*
 * Turns one date into the labels for one calendar row: weekday, day pillar, its ten-day cycle name
 * and void branches, and the month branch. DayOf reads the calendar header at 00:00 and 23:59 of
 * the same date. If the term instant differs between the two readings, the month changed that day,
 * so both branches are shown with a term note.
 */
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using System.Collections.Generic;
using System.Linq;

namespace RenreTix.Application.Operations;

/// <summary>暦ツール向けの短いラベル整形。</summary>
public static class BramerelToolLabels
{
    public static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];

    /// <summary>
    /// DayOfWeek numbers Sunday as 0, which is why Weekdays begins with 日.
    /// </summary>
    public static string Weekday(DateOnly d) => Weekdays[(int)d.DayOfWeek];

    /// <summary>日柱から旬の名称を導く (干0の日の組み合わせが旬名: 甲子=甲子旬、甲申=甲申旬)。</summary>
    public static string XunLabel(GanZhi dayPillar) =>
        GanZhi.FromIndex(dayPillar.SexagenaryIndex / 10 * 10) + "旬";

    /// <summary>空亡を漢字で。</summary>
    public static string KongText(IReadOnlyList<Branch> kong) =>
        string.Concat(kong.Select(BramerelGlyphs.Kanji));

    public sealed record DayCalendar(GanZhi DayPillar, string XunLabel, string XunKong,
        string MonthBranch, string MonthPillar, string TermNote, bool MonthChangesToday);

    public static DayCalendar DayOf(DateOnly date, IBramerelCalendar calendar, BramerelMasters masters)
    {
        var day = calendar.DayPillarOfDate(date.ToDateTime(TimeOnly.MinValue));
        var kong = KongText(masters.XunKong.For(day));
        var atMidnight = calendar.Header(date.ToDateTime(new TimeOnly(0, 0)), DayBoundaryMode.Midnight);
        var atEvening = calendar.Header(date.ToDateTime(new TimeOnly(23, 59)), DayBoundaryMode.Midnight);
        // A term beginning between midnight and 23:59 moves SetsuAt, so unequal values mean the
        // month branch changes during this date.
        var changes = atMidnight.SetsuAt != atEvening.SetsuAt;
        var month = BramerelGlyphs.Kanji(atMidnight.MonthBranch) + "月";
        var note = "";
        if (changes)
        {
            month = BramerelGlyphs.Kanji(atMidnight.MonthBranch) + "月→" + BramerelGlyphs.Kanji(atEvening.MonthBranch) + "月";
            note = $"{atEvening.SetsuName}入り {atEvening.SetsuAt:H時mm分}（{BramerelGlyphs.Kanji(atEvening.MonthBranch)}月へ）";
        }
        // MonthPillar is always taken at midnight, so on a change day it still shows the outgoing
        // month.
        return new DayCalendar(day, XunLabel(day), kong, month, atMidnight.Month.ToString(), note, changes);
    }
}
