/*
 * Finds reasons to contact a client again within the next one to three months, using only the
 * client's last reading and birth date. For each month-branch switch strictly after today and
 * inside the window, the last cast is rebuilt twice, one minute before and exactly at the switch.
 * An event is recorded when the month strength of the world line or of the primary yong shen
 * differs between the two. The next birthday is added if it falls inside the window, and all
 * events come back sorted by date.
 */
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;

namespace RenreTix.Application.Operations;

/// <summary>追客候補の種別。いじるときは <see cref="All"/> も改める。</summary>
public static class BramerelFollowUpKinds
{
    public const string MonthBranchChange = "月建の切替わり";
    public const string Birthday = "誕生日";

    public static readonly IReadOnlyList<string> All = [MonthBranchChange, Birthday];
}

/// <summary>追客候補 1 件。月建の切替わり（卦・用神の同条件比較）と誕生日の 2 種（自動検知可能なもののみ）。</summary>
public sealed record BramerelFollowUpEvent(
    string CustomerId,
    string CustomerName,
    DateOnly Date,
    string Kind,   // BramerelFollowUpKinds
    string Title,
    string Detail);

/// <summary>
/// 追客候補の検知。
/// 入力は前回の立卦と顧客の基本情報だけ。
/// </summary>
public static class BramerelFollowUpDetector
{
    /// <summary>検知区間の最短月数。</summary>
    public const int MinMonths = 1;

    /// <summary>検知区間の最長月数（3 ヶ月先まで）。</summary>
    public const int MaxMonths = 3;

    public static IReadOnlyList<BramerelFollowUpEvent> Detect(
        IBramerelEngine engine, IBramerelCalendar calendar,
        BramerelReadingDocument? lastDocument, string customerId, string customerName,
        DateOnly birthDate, DateOnly today, int months)
    {
        var list = new List<BramerelFollowUpEvent>();
        // Months outside 1–3 are clamped, so passing 5 still gives a three-month window. AddMonths
        // moves a month-end day back when needed, so 31 January becomes 28 or 29 February.
        var horizon = today.AddMonths(Math.Clamp(months, MinMonths, MaxMonths));

        // 月建の切替わり：前回の立卦を「同じ卦・同条件で月だけ変えて」再現し、その時点で世爻か用神の旺衰が切り替わるなら拾う。
        if (lastDocument is not null)
        {
            var last = lastDocument.Chart;
            // Asks for more spans than the window needs so that every switch in it is covered; the
            // check below drops the rest.
            foreach (var span in calendar.Months(today.ToDateTime(TimeOnly.MinValue), months * 2 + 3))
            {
                var d = DateOnly.FromDateTime(span.Start);        // 次の月建になる初日
                // A switch that falls on today itself is skipped, as is any switch past the
                // horizon.
                if (d <= today || d > horizon) continue;

                // 切替わりの 1 分前と切替わり時点で同じ卦を立て直して比べる。
                var staleChart = engine.Build(lastDocument.Cast, span.Start.AddMinutes(-1),
                    last.Purpose, last.Gender, last.Profile);
                var freshChart = engine.Build(lastDocument.Cast, span.Start,
                    last.Purpose, last.Gender, last.Profile);

                var worldBefore = Level(staleChart, staleChart.Shi.Pos);
                var worldAfter = Level(freshChart, freshChart.Shi.Pos);
                // The hidden flag lets Level read the yong shen's own strength instead of the
                // six-line array. With no primary the result is null, which the detail text shows
                // as "―".
                var yongBefore = staleChart.YongShen.Primary is { } yb ? Level(staleChart, yb.Pos, yb.IsHidden) : null;
                var yongAfter = freshChart.YongShen.Primary is { } ya ? Level(freshChart, ya.Pos, ya.IsHidden) : null;

                // A single switch gives at most one event, even when both the world line and the
                // yong shen change.
                if (worldBefore != worldAfter || yongBefore != yongAfter)
                {
                    var changes = new List<string>();
                    if (worldBefore != worldAfter) changes.Add($"世爻は「{worldBefore}」から「{worldAfter}」へ");
                    if (yongBefore != yongAfter) changes.Add($"用神（{BramerelGlyphs.Kanji(last.YongShen.YongRelative)}）は「{yongBefore ?? "―"}」から「{yongAfter ?? "―"}」へ");
                    list.Add(new BramerelFollowUpEvent(customerId, customerName, d, BramerelFollowUpKinds.MonthBranchChange,
                        $"{d.Month}月{d.Day}日 {span.TermName}入りで月建が{BramerelGlyphs.Kanji(staleChart.Header.MonthBranch)}月から{BramerelGlyphs.Kanji(freshChart.Header.MonthBranch)}月へ",
                        $"前回の立卦（{lastDocument.Hexagram.PrimaryName}・占的「{lastDocument.YongShen.PurposeLabel}」）を同じ卦のまま見ると、" +
                        string.Join("、", changes) + "変わります（月令の旺衰のみ。他の要因は変わりません）。"));
                }
            }
        }

        // 誕生日：次の誕生日（2/29 生まれなど当年にない年は 2/28 に置き換え）。
        // 未設定（既定値・プレースホルダー日付）の生年月日は拾わない。
        if (birthDate != default && birthDate != PlaceholderBirthDate)
        {
            var birthday = NextBirthday(birthDate, today);
            if (birthday <= horizon)
                list.Add(new BramerelFollowUpEvent(customerId, customerName, birthday, BramerelFollowUpKinds.Birthday,
                    $"{birthday.Year - birthDate.Year}歳の誕生日", $"{birthday:M月d日}"));
        }

        // Sorting merges the birthday with the switch events, so callers such as the prep sheet
        // can take the earliest ones.
        return list.OrderBy(e => e.Date).ToList();
    }

    private static string Level(BramerelChart chart, int pos, bool hidden = false)
    {
        var s = hidden ? chart.YongShen.Primary.Strength : chart.Strengths[pos - 1];
        return s.IsYueBreak ? "弱（月破）" : BramerelGlyphs.Kanji(s.Level3);
    }

    /// <summary>
    /// A birthday that falls on today counts as passed and moves to next year. For 29 February,
    /// checked on 1 March of a non-leap year: this year's candidate is 28 February, which has
    /// passed, so the result is next year's 28 or 29 February.
    /// </summary>
    public static DateOnly NextBirthday(DateOnly birthDate, DateOnly today)
    {
        var day = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year, birthDate.Month));
        var candidate = new DateOnly(today.Year, birthDate.Month, day);
        if (candidate <= today)
        {
            day = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year + 1, birthDate.Month));
            candidate = new DateOnly(today.Year + 1, birthDate.Month, day);
        }
        return candidate;
    }

    public static readonly DateOnly PlaceholderBirthDate = new(1990, 1, 1);   // この日付は未設定扱い
}
