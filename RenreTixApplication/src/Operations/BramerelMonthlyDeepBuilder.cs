/*
 * Builds a year of monthly detail from one reading document. The composer's fortune supplies one
 * summary row per month, and the calendar supplies a matching date span for each. Every span's
 * days are composed into day rows, and those rows are then tallied. The header text comes from the
 * document once, and the month list goes with it.
 */
using RenreTix.Application.Readings;
using RenreTix.Core.Services;

namespace RenreTix.Application.Operations;

/// <summary>年間運勢から月単位詳伝を組み立てる。</summary>
public static class BramerelMonthlyDeepBuilder
{
    public static BramerelMonthlyDeepContent Build(
        int year,
        string customerName,
        BramerelReadingDocument doc,
        BramerelReadingComposer composer,
        IBramerelCalendar calendar,
        string basisNote)
    {
        var fortune = composer.ComposeFortune(doc);
        // The same count as fortune.Year is requested so that monthSpans[mi] pairs with row mi;
        // both lists are indexed together below.
        var monthSpans = calendar.Months(doc.Chart.Header.Moment, fortune.Year.Count);
        var months = new List<BramerelMonthlyDeepMonth>();

        for (var mi = 0; mi < fortune.Year.Count; mi++)
        {
            var row = fortune.Year[mi];
            var span = monthSpans[mi];
            var days = composer.ComposeFortuneDays(doc, span.Start.Date, span.End.Date)
                .Select(r =>
                {
                    var d = DateOnly.FromDateTime(r.Date);
                    // A void day gets "・旬空" appended to its level, so "旺" becomes "旺・旬空". A
                    // missing Yong effect or level becomes "―", and HasKong is true if either line
                    // is void.
                    return new BramerelMonthlyDeepDay(
                        d,
                        BramerelToolLabels.Weekday(d),
                        r.Pillar,
                        r.ShiEffectLabel,
                        r.ShiLevelLabel + (r.ShiKong ? "・旬空" : ""),
                        r.YongEffectLabel ?? "―",
                        r.YongLevelLabel is null ? "―" : r.YongLevelLabel + (r.YongKong ? "・旬空" : ""),
                        r.ShiKong || r.YongKong);
                })
                .ToList();

            // The counts use StartsWith, so "弱・旬空" is counted both as a Ruo day and as a Kong day.
            months.Add(new BramerelMonthlyDeepMonth(
                Index: mi + 1,
                MonthLabel: row.MonthLabel,
                PeriodLabel: row.PeriodLabel,
                ShiLevelLabel: row.ShiLevelLabel,
                ShiBroken: row.ShiBroken,
                ShiText: row.ShiText,
                YongLevelLabel: row.YongLevelLabel,
                YongBroken: row.YongBroken,
                YongText: row.YongText,
                Days: days,
                WangDays: days.Count(d => d.ShiLevel.StartsWith("旺", StringComparison.Ordinal)),
                RuoDays: days.Count(d => d.ShiLevel.StartsWith("弱", StringComparison.Ordinal)),
                KongDays: days.Count(d => d.HasKong)));
        }

        return new BramerelMonthlyDeepContent(
            Year: year,
            CustomerName: customerName,
            ProfileName: doc.Header.ProfileDisplayName,
            BasisNote: basisNote,
            HexagramLine: BramerelBizText.HexagramLine(doc),
            YongLine: BramerelBizText.YongText(doc),
            ShiLine: BramerelBizText.ShiText(doc),
            Months: months);
    }
}
