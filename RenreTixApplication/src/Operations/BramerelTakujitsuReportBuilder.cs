/*
 * Builds the body of a day-by-day timing report for one reading over a clamped range of days. Each
 * day gets calendar labels from the calendar and masters, a flag for whether it falls in the
 * horizon counted from the chart's effective date, and the day-unit candidates that start on it.
 * Month-unit candidates that overlap the range are kept apart, day candidates are counted per
 * kind, and the hexagram and use-god lines are formatted. All of this is returned in one content
 * record; the records that follow are plain data holders for month, day, xun-segment and
 * solar-term rows.
 */
using RenreTix.Application.Readings;
using RenreTix.Core.Services;
using RenreTix.Text;

namespace RenreTix.Application.Operations;

/// <summary>占時期の日単位報告書の本文を組み立てる。</summary>
public static class BramerelTakujitsuReportBuilder
{
    /// <summary>一覧の最小日数。</summary>
    public const int MinDays = 7;

    /// <summary>一覧の最大日数。</summary>
    public const int MaxDays = 120;

    /// <summary>占断日から数える見通しの日数。</summary>
    public const int HorizonDays = 60;

    /// <summary>
    /// 期間の日ごとの一覧と出来事候補、卦と用神の要約を一つの値にまとめる。
    /// </summary>
    public static BramerelTakujitsuReportContent Build(
        BramerelReadingDocument doc,
        DateOnly from,
        int days,
        IBramerelCalendar calendar,
        BramerelMasters? masters = null)
    {
        // The range always has 7 to 120 days: a request for 3 becomes 7, and 200 becomes 120.
        days = Math.Clamp(days, MinDays, MaxDays);
        // The end is inclusive, so a range starting on the 1st with 7 days ends on the 7th.
        var to = from.AddDays(days - 1);
        var m = masters ?? BramerelMasters.Default;
        // Only the date part of the effective date is kept, so the horizon comparisons ignore the
        // time of day.
        var headerDate = DateOnly.FromDateTime(doc.Chart.Header.EffectiveDate.Date);
        // Both ends of the horizon are inclusive: with 60 days it runs from headerDate to
        // headerDate plus 59.
        var horizonEnd = headerDate.AddDays(HorizonDays - 1);

        // 日単位の候補のみ取り出す。
        // 月候補はここでは日ごとの一覧に出さず、後で別にまとめる。
        var dayTimings = doc.Timing.Where(t => t.UnitLabel == "日").ToList();

        var rows = new List<BramerelTakujitsuDayRow>();
        var candidates = new List<BramerelTakujitsuCandidateRow>();
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            var day = BramerelToolLabels.DayOf(date, calendar, m);
            // A candidate is matched only by its start date, so one spanning several days appears
            // only on its first day.
            var startingToday = dayTimings.Where(t => DateOnly.FromDateTime(t.Start.Date) == date).ToList();
            // Each kind label shows its source in full-width brackets, in the same order as the
            // candidates in the timing list.
            var kinds = startingToday.Select(t => t.KindLabel + "（" + t.SourceLabel + "）").ToList();
            foreach (var t in startingToday)
                candidates.Add(new($"{date.Year}年{date.Month}月{date.Day}日（{t.Pillar}日）", t.KindLabel, t.SourceLabel, t.BasisText));
            // The horizon flag is true only for dates between headerDate and horizonEnd, both
            // inclusive.
            rows.Add(new BramerelTakujitsuDayRow(
                date, BramerelToolLabels.Weekday(date), day.DayPillar.ToString(),
                day.XunKong, day.MonthBranch, day.TermNote,
                date >= headerDate && date <= horizonEnd, kinds));
        }

        // 月候補は一覧の期間と重なるものをそのまま出す。
        // 中に含まれる日候補のような一日目盛りへの割り付けは、しない。
        var monthCandidates = doc.Timing
            .Where(t => t.UnitLabel == "月" && DateOnly.FromDateTime(t.Start.Date) <= to && DateOnly.FromDateTime(t.End.Date) > from)
            .Select(t => new BramerelTakujitsuCandidateRow(t.DateLabel, t.KindLabel, t.SourceLabel, t.BasisText))
            .ToList();

        // 一覧の期間に出てくるもの。種別ごとに寄せ、出やすい種別を先にする。
        var summary = candidates
            .GroupBy(c => c.KindLabel)
            .Select(g => new BramerelTakujitsuKindCount(g.Key, g.Count()))
            .OrderByDescending(k => k.Count).ThenBy(k => k.KindLabel, StringComparer.Ordinal)
            .ToList();

        // 卦と用神をそれぞれ一行にまとめる。
        var h = doc.Hexagram;
        // A null changed name marks a static hexagram; otherwise the changed hexagram and the
        // moving-line label follow an arrow.
        var hexagramLine = $"{h.PrimaryName}（{h.PalaceName}・{h.GenerationLabel}）"
            + (h.ChangedName is null ? "\u3000静卦" : $" → {h.ChangedName}\u3000動爻：{h.MovingLabel}");

        // Only the first use-god entry is reported; an empty list produces the not-present
        // sentence instead.
        var yongRef = doc.YongShen.Yong.FirstOrDefault();
        var yongLine = yongRef is not null
            ? $"占的「{doc.YongShen.PurposeLabel}」\u3000用神：{yongRef.Relative}（{yongRef.PosLabel}{(yongRef.IsHidden ? "の伏神" : "")}・{yongRef.BranchElement}）\u3000{yongRef.Level3Label}（月令：{yongRef.Level5Label}）"
            : $"占的「{doc.YongShen.PurposeLabel}」の用神（{doc.YongShen.YongRelative}）は卦にも伏神にも現れません。";

        // HasYong follows the same null check that chose the yongLine text.
        return new BramerelTakujitsuReportContent(
            from, to, days,
            doc.Subject.DisplayName, doc.YongShen.PurposeLabel, hexagramLine, yongLine,
            ProfileName: doc.Header.ProfileDisplayName,
            HorizonFrom: headerDate, HorizonTo: horizonEnd,
            HasYong: yongRef is not null,
            Rows: rows, DayCandidates: candidates, MonthCandidates: monthCandidates,
            KindCounts: summary);
    }
}

/// <summary>月ごとの旬空とその期間。</summary>
public sealed record BramerelTechoXunSegment(string XunLabel, string XunKong, DateOnly From, DateOnly To);

/// <summary>行路の1行（1日分）。</summary>
public sealed record BramerelTechoDayRow(
    DateOnly Date, string Weekday, string DayPillar,
    string XunKong, string MonthBranch, string Note);

/// <summary>1つの月の内容。</summary>
public sealed record BramerelTechoMonth(
    int Month, DateOnly First, DateOnly Last,
    string StartMonthBranch, IReadOnlyList<string> TermBoundaries,
    IReadOnlyList<BramerelTechoXunSegment> Segments,
    IReadOnlyList<BramerelTechoDayRow> Days);

/// <summary>節気の一行。</summary>
public sealed record BramerelTechoSetsuRow(
    string MonthPillar, string MonthBranch, string TermName, DateTime Start, DateTime End);
