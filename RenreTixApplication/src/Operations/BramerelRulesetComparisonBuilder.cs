/*
 * Recomputes one reading under each ruleset variant and sets the results side by side with the
 * standard reading. Build walks Variants in order and calls Compose for each one. Compose rebuilds
 * the request from the base document and its subject, so only the profile and, when given, the
 * moment differ. ToColumn turns each result into display strings and compares it with the first
 * result. A second pair at 23:30 on the same date differs only in DayBoundaryMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Rulesets;

namespace RenreTix.Application.Operations;

/// <summary>1つの差分軸を1つの完成文書として並べた比較内容（表示は行わない）。</summary>
public sealed record BramerelRulesetColumn(
    string Label, bool IsStandard, string DayLine, string YongLine, string ShiLine,
    string MovingLine, string ChangedLine, string TimingLine,
    IReadOnlyList<string> Differences, string SameNote);

/// <summary>流派の差分比較の内容。</summary>
public sealed record BramerelRulesetComparisonContent(
    string SubjectName, DateTime Moment, string PurposeLabel, string HexagramLine,
    IReadOnlyList<BramerelRulesetColumn> Columns, IReadOnlyList<BramerelRulesetColumn> LateNightExample)
{
    /// <summary>
    /// Counts only the non-standard main columns that have at least one difference, so the
    /// late-night example never adds to the count.
    /// </summary>
    public int DifferentColumnCount => Columns.Count(c => !c.IsStandard && c.Differences.Count > 0);
}

/// <summary>
/// 差分軸ごとの文書を1回の入力から組み立てて並べる。比較は判定が読みを通るかどうかではなく、
/// 変えたものと変わらないものを見せることに意味がある。
/// </summary>
public static class BramerelRulesetComparisonBuilder
{
    /// <summary>差分軸の見本の組み立て。先頭は標準、あとは軸を1つずつ変えたもの。</summary>
    public static IReadOnlyList<(string Label, RulesetProfile Profile, string NoteWhenSame)> Variants()
    {
        // Order matters because Build treats the first entry as the baseline. Every later entry
        // except the last changes exactly one axis from it. The last changes four axes and keeps
        // KakushinMode.
        return new[]
        {
            ("標準（日界23時・旺衰3段表示・本卦の宮・進退神8組）",
                RulesetProfilePresets.SeishuZosan, ""),
            ("日界＝0時で切替", RulesetProfilePresets.UserDefined(
                DayBoundaryMode.Midnight, WangShuaiLevels.Three,
                ChangedLinePalace.Primary, KakushinMode.Off,
                JinshinPairs.S1Eight),
                "この立卦時刻では日界の差は出ません（23時台に立卦したときに日辰が変わります。末尾の例を参照）。"),
            ("旺衰の表示＝旺相休囚死の5段", RulesetProfilePresets.UserDefined(
                DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Five,
                ChangedLinePalace.Primary, KakushinMode.Off,
                JinshinPairs.S1Eight),
                "表示段階だけの違いで、計算結果は標準と同じです。"),
            ("変爻の六親＝変卦の宮を基準にする", RulesetProfilePresets.UserDefined(
                DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Three,
                ChangedLinePalace.Changed, KakushinMode.Off,
                JinshinPairs.S1Eight),
                "この卦では変爻の六親が標準と同じです。"),
            ("進退神＝7組（戌丑組を除く）", RulesetProfilePresets.UserDefined(
                DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Three,
                ChangedLinePalace.Primary, KakushinMode.Off,
                JinshinPairs.S2Seven),
                "この卦には戌丑組の進退神が無く、標準と同じ結果です。"),
            ("全ての軸を変えた流派（0時・5段・変卦の宮・7組）",
                RulesetProfilePresets.UserDefined(
                    DayBoundaryMode.Midnight, WangShuaiLevels.Five,
                    ChangedLinePalace.Changed, KakushinMode.Off,
                    JinshinPairs.S2Seven),
                "標準と同一の結果"),
        };
    }

    /// <summary>1つの入力から軸ごとの差分文書を作り、並べた内容にする。</summary>
    public static BramerelRulesetComparisonContent Build(
        BramerelReadingDocument baseDoc, BramerelReadingComposer composer)
    {
        var subject = baseDoc.Subject;
        var columns = new List<BramerelRulesetColumn>();
        BramerelReadingDocument? standardDoc = null;
        foreach (var (label, profile, noteWhenSame) in Variants())
        {
            var doc = Compose(profile, null, composer, baseDoc, subject);
            // Only the first pass sees standardDoc as null, so only the first column is marked
            // standard, and the ??= keeps that first document as the baseline from then on.
            var isStandard = standardDoc is null;
            standardDoc ??= doc;
            // The standard column gets a null baseline, so its Differences list is always empty.
            columns.Add(ToColumn(label, doc, isStandard ? null : standardDoc,
                                 noteWhenSame, isStandard: isStandard));
        }

        // 日界の差が表に出る同日23時30分の立卦で、日界23時と0時の文書を組み立てて並べる。
        var lateNight = new List<BramerelRulesetColumn>();
        // Both example columns are added only after both documents compose. Any exception leaves
        // LateNightExample empty rather than half-filled.
        try
        {
            // Date drops the time of day, so a moment of 10:15 gives 23:00 and then 23:30 on the
            // same calendar date.
            var late = subject.MomentJst.Date.AddHours(23);
            var castAt = late.AddMinutes(30.0);
            var lateZiDoc = Compose(RulesetProfilePresets.SeishuZosan, castAt, composer, baseDoc, subject);
            var midnightDoc = Compose(RulesetProfilePresets.UserDefined(
                DayBoundaryMode.Midnight, WangShuaiLevels.Three,
                ChangedLinePalace.Primary, KakushinMode.Off,
                JinshinPairs.S1Eight), castAt, composer, baseDoc, subject);
            // The 23:00-boundary document is treated as the standard within this pair.
            lateNight.Add(ToColumn("［例］同日23時30分に立卦・日界23時", lateZiDoc, null, "",
                                   isStandard: true));
            // Compared against the 23:00-boundary document of the pair, not against the main
            // standard column.
            lateNight.Add(ToColumn("［例］同日23時30分に立卦・日界0時", midnightDoc, lateZiDoc,
                                   "同じ結果", isStandard: false));
        }
        catch { /* 例の組み立てに失敗したときは比較行を増やさない */ }

        // The header values come from the original document, not from the recomputed standard one.
        return new BramerelRulesetComparisonContent(
            subject.DisplayName, subject.MomentJst, baseDoc.YongShen.PurposeLabel,
            BramerelBizText.HexagramLine(baseDoc), columns, lateNight);
    }

    private static BramerelRulesetColumn ToColumn(
        string label, BramerelReadingDocument doc, BramerelReadingDocument? baseline,
        string noteWhenSame, bool isStandard)
    {
        var h = doc.Header;
        var dayLine = $"日柱 {h.DayPillar}（日辰{h.DayBranch}）　月建{h.MonthBranch}　旬空{h.XunKong}";
        var yong = BramerelBizText.YongText(doc);
        var shi = BramerelBizText.ShiText(doc);
        var moving = BramerelBizText.MovingText(doc);
        var changed = ChangedRelatives(doc);
        // Only candidates labelled 日 or 月 are counted here. The check below compares the total
        // count, which includes any other labels.
        var timing = $"候補 日 {doc.Timing.Count(t => t.UnitLabel == "日")} 件・月 {doc.Timing.Count(t => t.UnitLabel == "月")} 件";

        // Each difference is found by comparing the rendered strings of the two documents. The
        // entries appear in the order of the checks below.
        var differences = new List<string>();
        if (baseline is not null)
        {
            if (baseline.Header.DayPillar != h.DayPillar) differences.Add("日柱が" + h.DayPillar + "に変わる");
            // Unlike the day pillar and void branches, the new month branch is not included in the
            // text.
            if (baseline.Header.MonthBranch != h.MonthBranch) differences.Add("月建が異なる");
            if (baseline.Header.XunKong != h.XunKong) differences.Add("旬空が" + h.XunKong + "に変わる");
            if (BramerelBizText.YongText(baseline) != yong) differences.Add("用神の旺衰が異なる");
            if (BramerelBizText.ShiText(baseline) != shi) differences.Add("世爻の旺衰が異なる");
            if (BramerelBizText.MovingText(baseline) != moving) differences.Add("動変の読みが異なる");
            if (ChangedRelatives(baseline) != changed) differences.Add("変爻の六親が異なる");
            if (baseline.Timing.Count != doc.Timing.Count) differences.Add("応期の候補数が異なる");
        }
        return new BramerelRulesetColumn(label, isStandard, dayLine, yong, shi, moving, changed,
                                       timing, differences, noteWhenSame);
    }

    /// <summary>変爻の六親を並べた文字列（無ければ「なし（静卦）」）。</summary>
    public static string ChangedRelatives(BramerelReadingDocument doc)
        => doc.ChangedLines.Count == 0
            ? "なし（静卦）"
            : string.Join("", doc.ChangedLines.Select(c => c.Relative[0].ToString()));

    /// <summary>同じ入力から、指定の流派と立卦時刻（省略時は元の時刻）で完成文書を作る。</summary>
    public static BramerelReadingDocument Compose(
        RulesetProfile profile, DateTime? at, BramerelReadingComposer composer,
        BramerelReadingDocument baseDoc, BramerelReadingSubject subject)
    {
        // Falls back to the subject's own moment when at is null. Purpose and cast are taken from
        // the base document, so each variant reuses the same cast and purpose.
        return composer.Compose(new BramerelReadingRequest(
            subject.DisplayName, subject.CustomerId, subject.Gender,
            subject.Question, baseDoc.Chart.Purpose, at ?? subject.MomentJst,
            profile, baseDoc.Cast, null));
    }
}

/// <summary>家族名簿の1人分の顧客ID・表示名・性別。</summary>
public sealed record BramerelFamilyMember(string CustomerId, string DisplayName, FortuneKit.Domain.Gender Gender);
