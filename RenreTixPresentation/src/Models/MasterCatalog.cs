/*
 * Builds the row lists for the reference screens straight from the master tables and the active
 * profile. Each builder is stateless and independent, so they can be called in any order. Most
 * builders read lookups from BramerelMasters and pass every domain value through BramerelGlyphs.Kanji
 * to get display text, while the relative and beast tables are fixed text. The glossary comes from
 * the text repository, and FilterGlossary narrows a list that has already been built.
 * BuildMasterRows sums up the profile's chosen axes, the table sizes and the result of one
 * validation run.
 */
using System.Collections.Generic;
using System.Linq;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;

namespace RenreTix.Presentation.Models;

/// <summary>
/// 参照画面の表データ。表示はマスタから直接組み立てる。
/// </summary>
public static class MasterCatalog
{
    /// <summary>用語集——テキストリポジトリの用語集から。</summary>
    public static IReadOnlyList<GlossaryRow> BuildGlossary(RenreTix.Text.BramerelTextRepository text)
        => [.. text.Glossary.Select(g => new GlossaryRow(g.Term, g.Meaning))];

    /// <summary>
    /// 用語集の検索。用語か意味に部分一致する行を返す（序数比較）。
    /// 空欄は素通し。
    /// </summary>
    public static IReadOnlyList<GlossaryRow> FilterGlossary(IReadOnlyList<GlossaryRow> all, string? filter)
    {
        // A null filter counts as empty, and trimming means a filter of only spaces shows
        // everything.
        var f = (filter ?? "").Trim();
        // An empty filter returns the given list itself, not a copy. Matching is ordinal, so it is
        // case-sensitive, and full-width and half-width forms of a letter do not match each other.
        return f.Length == 0 ? all
            : [.. all.Where(g => g.Term.Contains(f, System.StringComparison.Ordinal)
                                || g.Meaning.Contains(f, System.StringComparison.Ordinal))];
    }

    /// <summary>納甲表</summary>
    public static IReadOnlyList<NajiaRow> BuildNajiaRows(BramerelMasters masters)
    {
        // This local helper closes over masters, and pos is the line position, called with 1
        // through 6 for the six columns.
        string Cell(Trigram t, int pos)
        {
            var e = masters.Najia.Get(t, pos);
            // A cell is the stem, branch and element glyphs run together with no separator.
            return BramerelGlyphs.Kanji(e.Stem) + BramerelGlyphs.Kanji(e.Branch) + BramerelGlyphs.Kanji(e.Element);
        }
        // There is one row per Trigram value, in the order Enum.GetValues gives (by underlying
        // value), so row order follows the enum rather than the table.
        return [.. Enum.GetValues<Trigram>().Select(t => new NajiaRow(
            BramerelGlyphs.Kanji(t), Cell(t, 1), Cell(t, 2), Cell(t, 3), Cell(t, 4), Cell(t, 5), Cell(t, 6)))];
    }

    /// <summary>八宮64卦——宮・卦次の順</summary>
    public static IReadOnlyList<PalaceRow> BuildPalaceRows(BramerelMasters masters)
        => [.. masters.Palaces.All
            .OrderBy(h => (int)h.Palace).ThenBy(h => (int)h.Generation)
            .Select(h => new PalaceRow(
                No: h.No.ToString(),
                Name: h.Name,
                Reading: h.Reading,
                Palace: BramerelGlyphs.Kanji(h.Palace) + "宮",
                Generation: BramerelGlyphs.Kanji(h.Generation),
                ShiYing: "世" + RationaleLabels.PosLabel(h.ShiPos) + "・応" + RationaleLabels.PosLabel(h.YingPos),
                Special: h.IsLiuChong ? "六冲卦" : h.IsLiuHe ? "六合卦" : ""))];

    /// <summary>六十甲子の旬空</summary>
    public static IReadOnlyList<XunKongRow> BuildXunKongRows(BramerelMasters masters)
    {
        var rows = new List<XunKongRow>();
        // Six xun of ten days each cover the sixty-day cycle, and the loop index i is also the xun
        // number passed to ForXun.
        for (int i = 0; i < 6; i++)
        {
            // The first and last days of xun i are cycle indices i*10 and i*10+9, so for i = 2
            // they are 20 and 29.
            var head = GanZhi.FromIndex(i * 10);
            var tail = GanZhi.FromIndex(i * 10 + 9);
            // The void branches of the xun are later joined as glyphs with no separator.
            var pair = masters.XunKong.ForXun(i);
            rows.Add(new XunKongRow(
                Xun: $"{head}旬",
                Range: $"{head}〜{tail}",
                Kong: string.Concat(pair.Select(b => BramerelGlyphs.Kanji(b)))));
        }
        return rows;
    }

    /// <summary>用神表——流派連動の用神規則から</summary>
    public static IReadOnlyList<YongTableRow> BuildYongTable(BramerelMasters masters)
    {
        var rows = new List<YongTableRow>();
        // 目的一覧に加えて、相性の行も表に載せる
        foreach (var p in PurposeCatalog.All.Concat([Purpose.Compatibility]))
        {
            // Each purpose's rule decides how the target column and the three role columns are
            // filled.
            var rule = masters.YongShen.Rule(p);
            string target;
            string gen = "", cons = "", cho = "";
            // In Shi mode the target is the 世 line itself, so the role columns hold fixed
            // descriptive text instead of relatives looked up from the table.
            if (rule.Mode == YongMode.Shi) { target = "世爻"; gen = "世を生ずる爻"; cons = "世を剋する爻"; cho = "忌神を生ずる爻"; }
            else
            {
                // When the rule has no male relative, this gives the enum's default value, because
                // GetValueOrDefault on a nullable returns default.
                var male = rule.RelativeMale.GetValueOrDefault();
                // With no female relative the female side falls back to the male one, so the two
                // differ only when the rule names a distinct female relative.
                var female = rule.RelativeFemale ?? male;
                // The target names both relatives only in Gender mode with differing
                // relatives, and otherwise it shows just the male relative.
                target = rule.Mode == YongMode.Gender && male != female
                    ? $"男性は{BramerelGlyphs.Kanji(male)}・女性は{BramerelGlyphs.Kanji(female)}"
                    : BramerelGlyphs.Kanji(male);
                // Roles gives the yuan, ji and chou relatives for the target, and these fill the
                // three role columns in that order.
                var roles = masters.YongShen.Roles(male);
                gen = BramerelGlyphs.Kanji(roles.Yuan); cons = BramerelGlyphs.Kanji(roles.Ji); cho = BramerelGlyphs.Kanji(roles.Chou);
                // This check does not look at the mode, so whenever the two relatives differ, each
                // role column gets the female roles appended in parentheses.
                if (male != female)
                {
                    var r2 = masters.YongShen.Roles(female);
                    gen += $"（女性は{BramerelGlyphs.Kanji(r2.Yuan)}）"; cons += $"（女性は{BramerelGlyphs.Kanji(r2.Ji)}）"; cho += $"（女性は{BramerelGlyphs.Kanji(r2.Chou)}）";
                }
            }
            // Aux is passed through unchanged as the last column.
            rows.Add(new YongTableRow(RationaleLabels.PurposeLabel(p), target, gen, cons, cho, rule.Aux));
        }
        return rows;
    }

    /// <summary>六親の表</summary>
    public static IReadOnlyList<MasterRow> BuildRelativeRows() =>
    [
        new("六親", "父母", "我を生ずる五行", "文書・親・住まい・乗り物など"),
        new("六親", "兄弟", "我と同じ五行（比和）", "兄弟・友人・同輩・競争相手など"),
        new("六親", "子孫", "我が生ずる五行", "子・部下・福徳・薬など"),
        new("六親", "妻財", "我が剋する五行", "金銭・妻（男性から見た恋人）・品物など"),
        new("六親", "官鬼", "我を剋する五行", "仕事・地位・夫（女性から見た恋人）・病・災いなど"),
    ];

    /// <summary>六獣の配置ルール（説明文）</summary>
    public static IReadOnlyList<MasterRow> BuildBeastRows() =>
    [
        new("六獣の起例", "甲・乙の日", "初爻から青龍", "青龍→朱雀→勾陳→螣蛇→白虎→玄武の順に上爻へ"),
        new("六獣の起例", "丙・丁の日", "初爻から朱雀"),
        new("六獣の起例", "戊の日", "初爻から勾陳"),
        new("六獣の起例", "己の日", "初爻から螣蛇"),
        new("六獣の起例", "庚・辛の日", "初爻から白虎"),
        new("六獣の起例", "壬・癸の日", "初爻から玄武"),
    ];

    /// <summary>旺衰表</summary>
    public static IReadOnlyList<WangShuaiTableRow> BuildWangShuaiTable(BramerelMasters masters)
    {
        // Looks up the strength of a line element in a month element and turns it into its glyph.
        string Cell(Element month, Element line) => BramerelGlyphs.Kanji(masters.WangShuai.Get(month, line));
        // Rows follow Element enum order, but the columns are fixed as Jin, Mu, Shui, Huo, Tu, so
        // column order does not depend on the enum.
        return [.. Enum.GetValues<Element>().Select(m => new WangShuaiTableRow(
            BramerelGlyphs.Kanji(m) + "の月", Cell(m, Element.Metal), Cell(m, Element.Wood),
            Cell(m, Element.Water), Cell(m, Element.Fire), Cell(m, Element.Earth)))];
    }

    /// <summary>採用流派とマスタの概要</summary>
    public static IReadOnlyList<MasterRow> BuildMasterRows(RulesetProfile profile, BramerelMasters masters)
    {
        // Validation runs once per call, and its result feeds only the last row: 合格 with an empty
        // note, or 要確認 with all errors joined by " / ".
        var v = masters.Validate();
        // Counts are read from the masters at call time, while the ruleset version string is fixed
        // text.
        return
        [
            new("流派", "採用流派", profile.DisplayName, RationaleLabels.ProfileSummary(profile)),
            new("流派", "日界", RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.Day, profile.DayBoundary),
                "23時の子初換日が標準です"),
            new("流派", "旺衰の表示段階", RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.WangShuai, profile.WangShuaiLevels),
                "内部の判定は常に旺相休囚死の5段です"),
            new("流派", "変爻の六親", RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.ChangedPalace, profile.ChangedLinePalace)),
            new("流派", "卦身", RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.Kakushin, profile.Kakushin),
                "参考表示です"),
            new("流派", "進退神", RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.Jinshin, profile.JinshinPairs)),
            new("監査", "ルールセット識別", BramerelRulesetId.For(profile), "結果画面とPDFに採用軸を明記します"),
            new("監査", "ルールセット版", "1.0.0"),
            new("マスタ", "納甲表", $"{masters.Najia.Count} 行", "八経卦×6爻"),
            new("マスタ", "八宮64卦", $"{masters.Palaces.All.Count} 卦", "宮・卦次・世応を全数検証済み"),
            new("マスタ", "旺衰表", $"{masters.WangShuai.Count} 行", "五行×五行"),
            new("マスタ", "進退神表", $"{masters.Jinshin.Count} 行"),
            new("マスタ", "応期規則", $"{masters.YingqiRules.Rules.Count} 件"),
            new("マスタ", "整合検証", v.IsValid ? "合格" : "要確認", v.IsValid ? "" : string.Join(" / ", v.Errors)),
        ];
    }
}
