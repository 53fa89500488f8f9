/*
 * Finds candidate dates for a reading's outcome. It takes the chart's primary useful line, keeps
 * each timing rule whose condition holds for that line, and turns the rule's target into branches
 * or into the next-month or next-ten-day-cycle cases. Branch targets become one-day windows,
 * scanned forward from the effective date, plus the month spans the calendar supplies. A rule row
 * with an unknown kind, condition or target throws an InvalidOperationException and stops the
 * whole resolution. Results are collected in a shared list and sorted once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>応期の条件（yingqi_rules.csv）と用神の持つ干支から、発現時期候補を求める。</summary>
public sealed class TimingResolver : ITimingResolver
{
    private readonly IBramerelCalendar _calendar;
    private readonly BramerelMasters _masters;
    /// <summary>
    /// Number of consecutive days, starting at the effective date, that AddDays scans; zero or less
    /// yields no day candidates.
    /// </summary>
    private readonly int _dayHorizon;
    /// <summary>
    /// Passed to the calendar as the month count; how many spans come back depends on the calendar.
    /// </summary>
    private readonly int _monthHorizon;

    public TimingResolver(IBramerelCalendar calendar, BramerelMasters? masters = null, int dayHorizon = 60, int monthHorizon = 12)
    {
        _calendar = calendar;
        // A null masters argument falls back to the shared default rule set.
        _masters = masters ?? BramerelMasters.Default;
        _dayHorizon = dayHorizon;
        _monthHorizon = monthHorizon;
    }

    public IReadOnlyList<TimingCandidate> Resolve(BramerelChart chart)
    {
        var yong = chart.YongShen.Primary;
        // Without a primary useful line no rule can be checked, so an empty list is returned
        // rather than null.
        if (yong is null) return Array.Empty<TimingCandidate>();

        // The month list is fetched once and reused by every rule and target, so all month
        // candidates share the same horizon.
        var months = _calendar.Months(chart.Header.Moment, _monthHorizon);
        var result = new List<TimingCandidate>();

        foreach (var rule in _masters.YingqiRules.Rules)
        {
            if (!Matches(rule.Condition, chart, yong)) continue;
            // The kind is parsed only after the condition matches, so a bad kind in a non-matching
            // row never throws.
            var kind = ParseKind(rule.Kind);
            // Distinct uses record equality on type, branch, source position and hidden flag; two
            // targets that differ only in source position both survive.
            foreach (var target in Targets(rule.Target, chart, yong).Distinct())
            {
                switch (target.Type)
                {
                    case TargetType.Branch:
                        AddDays(result, rule, kind, target, chart);
                        AddMonths(result, rule, kind, target, months);
                        break;
                    case TargetType.NextMonth:
                        // The next month is taken as the second entry of the calendar's list, so a
                        // list of one or zero months adds nothing.
                        if (months.Count > 1)
                        {
                            var m = months[1];
                            result.Add(new TimingCandidate(rule.RuleId, rule.Condition, kind, TimingUnit.Month,
                                target.SourcePos, target.Hidden, m.Pillar.Branch, m.Start, m.End, m.Pillar));
                        }
                        break;
                    default:
                        // Only the NextXun type reaches here, since Targets produces no other
                        // type.
                        AddNextXun(result, rule, kind, target, chart);
                        break;
                }
            }
        }
        // Day candidates sort before month candidates when that is the enum order; ties on start
        // date are broken by ordinal rule id, then by source position, so the order does not
        // depend on culture.
        return result.OrderBy(c => c.Unit).ThenBy(c => c.Start).ThenBy(c => c.RuleId, StringComparer.Ordinal).ThenBy(c => c.SourcePos).ToList();
    }

    /// <summary>
    /// Adds a one-day window [date, date+1) for every day in the horizon whose day branch equals
    /// the target branch.
    /// </summary>
    private void AddDays(List<TimingCandidate> result, YingqiRule rule, TimingKind kind, Target target, BramerelChart chart)
    {
        var start = chart.Header.EffectiveDate;
        int day = chart.Header.Day.SexagenaryIndex;
        // The loop starts at zero, so the effective date itself can be a candidate.
        for (int i = 0; i < _dayHorizon; i++)
        {
            // The pillar for offset i is built from the start day's sexagenary index plus i, and
            // its branch is compared with the target.
            var pillar = GanZhi.FromIndex(day + i);
            if (pillar.Branch != target.Branch) continue;
            var date = start.AddDays(i);
            result.Add(new TimingCandidate(rule.RuleId, rule.Condition, kind, TimingUnit.Day,
                target.SourcePos, target.Hidden, target.Branch, date, date.AddDays(1), pillar));
        }
    }

    /// <summary>
    /// Adds every month span whose month branch equals the target branch, keeping the calendar's
    /// own start and end.
    /// </summary>
    private static void AddMonths(List<TimingCandidate> result, YingqiRule rule, TimingKind kind, Target target, IReadOnlyList<MonthSpan> months)
    {
        foreach (var m in months.Where(m => m.Pillar.Branch == target.Branch))
        {
            result.Add(new TimingCandidate(rule.RuleId, rule.Condition, kind, TimingUnit.Month,
                target.SourcePos, target.Hidden, target.Branch, m.Start, m.End, m.Pillar));
        }
    }

    /// <summary>
    /// Finds the first day after the effective date whose sexagenary index is a multiple of ten,
    /// taken here as the start of the next ten-day cycle, and adds at most one day candidate.
    /// </summary>
    private void AddNextXun(List<TimingCandidate> result, YingqiRule rule, TimingKind kind, Target target, BramerelChart chart)
    {
        int day = chart.Header.Day.SexagenaryIndex;
        // The loop starts at 1, so the current day is never chosen even if it opens a cycle; for
        // example, a day index of 37 gives a match at i = 3, index 40.
        for (int i = 1; i <= 10; i++)
        {
            var pillar = GanZhi.FromIndex(day + i);
            if (pillar.SexagenaryIndex % 10 != 0) continue;
            var date = chart.Header.EffectiveDate.AddDays(i);
            result.Add(new TimingCandidate(rule.RuleId, rule.Condition, kind, TimingUnit.Day,
                target.SourcePos, target.Hidden, pillar.Branch, date, date.AddDays(1), pillar));
            // Returning after the first hit keeps this to a single candidate per rule and target.
            return;
        }
    }

    /// <summary>
    /// Maps the rule file's kind codes to TimingKind; any other code stops resolution with an
    /// exception naming the bad value.
    /// </summary>
    private static TimingKind ParseKind(string kind) => kind switch
    {
        "ZHI" => TimingKind.Zhi,
        "CHONG" => TimingKind.Chong,
        "HE" => TimingKind.He,
        "TIAN" => TimingKind.Tian,
        "MU" => TimingKind.Mu,
        "SHENG" => TimingKind.Sheng,
        "WANG" => TimingKind.Wang,
        "KAI_MU" => TimingKind.KaiMu,
        "KAI_HE" => TimingKind.KaiHe,
        "CHU_XUN" => TimingKind.ChuXun,
        "CHU_YUE" => TimingKind.ChuYue,
        _ => throw new InvalidOperationException($"yingqi_rules.csv の kind が不正です: {kind}"),
    };

    /// <summary>
    /// Checks one rule condition against the primary line's strength record; the two SHI_
    /// conditions look instead at the Shi line and the Yuan lines.
    /// </summary>
    private static bool Matches(string condition, BramerelChart chart, YongRef yong)
    {
        var s = yong.Strength;
        switch (condition)
        {
            case "YONG_STATIC_STRONG":
                // Needs a static line that is not month-broken and whose level is Wang or any
                // value ordered before it in WangShuai5.
                return !s.IsMoving && s.Level5 <= WangShuai5.Wang && !s.IsYueBreak;
            case "YONG_MOVING":
                return s.IsMoving;
            case "YONG_TAI_WANG":
                // Wang alone is not enough for 太旺; a day factor of sheng, bi or bing must
                // also be present.
                return s.Level5 == WangShuai5.Wang && s.Factors.Any(f => f.Kind is FactorKind.DaySheng or FactorKind.DayBi or FactorKind.DayBing);
            case "YONG_WEAK":
                return StrengthAnalyzer.IsWeak(s.Level5);
            case "YONG_RU_MU":
                return s.Factors.Any(f => f.Kind is FactorKind.DayMu or FactorKind.MonthMu) ||
                       s.Factors.Any(f => f.Kind == FactorKind.Change && f.Change == ChangeRelation.HuaMu);
            case "YONG_HE_ZHU":
                return s.Factors.Any(f => f.Kind == FactorKind.DayHe) ||
                       s.Factors.Any(f => f.Kind == FactorKind.Change && f.Change == ChangeRelation.HuaHe) ||
                       chart.PrimaryHexagram.IsLiuHe;
            case "YONG_YUE_PO":
                return s.IsYueBreak;
            case "YONG_XUN_KONG":
                return s.Kong.IsXunKong;
            case "YONG_JIN_SHEN":
                return s.Factors.Any(f => f.Kind == FactorKind.Change && f.Change == ChangeRelation.JinShen);
            case "YONG_TUI_SHEN":
                return s.Factors.Any(f => f.Kind == FactorKind.Change && f.Change == ChangeRelation.TuiShen);
            case "YONG_KE_BY_MOVING":
                return s.Factors.Any(f => f.Kind == FactorKind.MovingKe);
            case "SHI_KONG_YUAN_MOVING":
                return chart.Shi.IsKong && chart.YongShen.Yuan.Any(y => y.IsMoving);
            case "SHI_WEAK_YUAN_STATIC":
                // Shi.Pos is 1-based, so it is shifted by one to index the per-line strengths.
                return StrengthAnalyzer.IsWeak(chart.Strengths[chart.Shi.Pos - 1].Level5) && chart.YongShen.Yuan.Any(y => !y.IsMoving);
            default:
                throw new InvalidOperationException($"yingqi_rules.csv の condition が不正です: {condition}");
        }
    }

    /// <summary>
    /// Turns a rule's target code into Target records; source position and hidden flag come from
    /// the primary line unless the code is about other lines.
    /// </summary>
    private static IEnumerable<Target> Targets(string target, BramerelChart chart, YongRef yong)
    {
        var element = yong.Strength.Element;
        int pos = yong.Pos;
        bool hidden = yong.IsHidden;
        switch (target)
        {
            case "YONG_SELF":
                yield return new Target(TargetType.Branch, yong.Branch, pos, hidden);
                break;
            case "YONG_CHONG":
                yield return new Target(TargetType.Branch, Wuxing.Chong(yong.Branch), pos, hidden);
                break;
            case "YONG_HE":
                yield return new Target(TargetType.Branch, Wuxing.He(yong.Branch), pos, hidden);
                break;
            case "YONG_MU":
                yield return new Target(TargetType.Branch, Wuxing.Mu(element), pos, hidden);
                break;
            case "YONG_MU_CHONG":
                yield return new Target(TargetType.Branch, Wuxing.Chong(Wuxing.Mu(element)), pos, hidden);
                break;
            case "YONG_SHENG_BRANCHES":
                foreach (var b in Wuxing.BranchesOf(Wuxing.GeneratedBy(element)))
                    yield return new Target(TargetType.Branch, b, pos, hidden);
                break;
            case "YONG_SAME_ELEMENT_BRANCHES":
                foreach (var b in Wuxing.BranchesOf(element))
                    yield return new Target(TargetType.Branch, b, pos, hidden);
                break;
            case "HE_PARTNER_CHONG":
                yield return new Target(TargetType.Branch, Wuxing.Chong(Wuxing.He(yong.Branch)), pos, hidden);
                break;
            case "YONG_AND_CHANGED_SELF":
                yield return new Target(TargetType.Branch, yong.Branch, pos, hidden);
                // The changed line's branch is added only for a visible primary line whose line in
                // the changed hexagram is moving; positions are 1-based.
                if (!hidden && chart.Changed is { } changed && changed.Lines[pos - 1].IsMoving)
                    yield return new Target(TargetType.Branch, changed.Lines[pos - 1].Branch, pos, hidden);
                break;
            case "CHANGED_HE":
                // Yields nothing when the line is hidden, there is no changed hexagram, or the
                // line is static.
                if (!hidden && chart.Changed is { } ch && ch.Lines[pos - 1].IsMoving)
                    yield return new Target(TargetType.Branch, Wuxing.He(ch.Lines[pos - 1].Branch), pos, hidden);
                break;
            case "KE_SHEN_CHONG":
                foreach (var f in yong.Strength.Factors.Where(f => f.Kind == FactorKind.MovingKe))
                    yield return new Target(TargetType.Branch, Wuxing.Chong(chart.Primary[f.SourcePos!.Value - 1].Branch), f.SourcePos!.Value, false);
                break;
            case "KE_SHEN_SHENG_BRANCHES":
                foreach (var f in yong.Strength.Factors.Where(f => f.Kind == FactorKind.MovingKe))
                {
                    var e = chart.Primary[f.SourcePos!.Value - 1].Element;
                    foreach (var b in Wuxing.BranchesOf(Wuxing.GeneratedBy(e)))
                        yield return new Target(TargetType.Branch, b, f.SourcePos!.Value, false);
                }
                break;
            case "YUAN_SELF":
                foreach (var y in chart.YongShen.Yuan.Where(y => y.IsMoving))
                    yield return new Target(TargetType.Branch, y.Branch, y.Pos, false);
                break;
            case "YUAN_CHONG":
                foreach (var y in chart.YongShen.Yuan.Where(y => !y.IsMoving))
                    yield return new Target(TargetType.Branch, Wuxing.Chong(y.Branch), y.Pos, false);
                break;
            case "NEXT_MONTH":
                // The branch is carried only to fill the record; the NextMonth and NextXun
                // handlers in Resolve do not read it.
                yield return new Target(TargetType.NextMonth, yong.Branch, pos, hidden);
                break;
            case "NEXT_XUN":
                yield return new Target(TargetType.NextXun, yong.Branch, pos, hidden);
                break;
            default:
                throw new InvalidOperationException($"yingqi_rules.csv の target が不正です: {target}");
        }
    }

    private enum TargetType { Branch, NextMonth, NextXun }

    /// <summary>
    /// Positional record, so equal field values compare equal, which the Distinct call in Resolve
    /// relies on.
    /// </summary>
    private sealed record Target(TargetType Type, Branch Branch, int SourcePos, bool Hidden);
}
