/*
 * Builds a five-entry cycle of kinship relations from a reading's chart, then flattens it into
 * chapter table rows. Build visits the relations in generation order. Relations holding one of the
 * four yong roles take their placements and strength from the chart's YongShen references; the
 * rest are read from the primary hexagram's lines. Each relation's element is derived from the
 * palace element alone. BuildRows then emits a header row plus one pipe-separated row per node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;

namespace RenreTix.Application.Operations;

/// <summary>章の表の1行（グループ・ラベル・値・注記）。</summary>
public sealed record BramerelPremiumChapterRow(string Group, string Label, string Value, string Note);

/// <summary>サイクルの1項（六親1つ分）。役割と、卦の中でどの爻として現れているかを畳む。</summary>
public sealed record BramerelCycleNode(
    Relative Relative,
    string RelativeLabel,
    string ElementLabel,
    string RoleLabel,
    string Level3Label,
    string Level5Label,
    bool IsPresent,
    IReadOnlyList<string> Placements);

/// <summary>用神の生剋サイクル全体（本卦を五行順に並べる）。</summary>
public sealed record BramerelCycleModel(
    string PurposeLabel,
    string PalaceElementLabel,
    Relative YongRelative,
    IReadOnlyList<BramerelCycleNode> Nodes)
{
    public bool IsEmpty => Nodes.Count == 0;
}

/// <summary>用神サイクル図の組み立て。</summary>
public static class BramerelYongCycle
{
    public const string ChapterKey = "yong-cycle";

    /// <summary>五行相生の順に並べた六親。</summary>
    public static readonly IReadOnlyList<Relative> GenerationOrder = new[]
    {
        Relative.Xiongdi,
        Relative.Zisun,
        Relative.Qicai,
        Relative.Guangui,
        Relative.Fumu
    };

    /// <summary>宮の五行を“我”とみたときの、六親にあたる五行。</summary>
    public static Element ElementOf(Element palace, Relative relative) => relative switch
    {
        Relative.Xiongdi => palace,
        Relative.Zisun => palace.Generates(),
        Relative.Qicai => palace.Overcomes(),
        Relative.Guangui => palace.OvercomeBy(),
        _ => palace.GeneratedBy()
    };

    public static BramerelCycleModel Build(
        Readings.BramerelReadingDocument doc,
        BramerelMasters? masters = null)
    {
        var chart = doc.Chart;
        // A null masters argument falls back to BramerelMasters.Default.
        var m = masters ?? BramerelMasters.Default;
        var yong = chart.YongShen;
        var roles = m.YongShen.Roles(yong.YongRelative);

        // The roles are checked in a fixed order, so if two roles name the same relation, the
        // earlier one wins. An empty result marks a relation with no role, which sends it down the
        // primary-line branch and later prints as なし.
        string RoleOf(Relative relative)
        {
            if (relative == roles.Yong) return "用神";
            if (relative == roles.Yuan) return "原神";
            if (relative == roles.Ji) return "忌神";
            if (relative == roles.Chou) return "仇神";
            return "";
        }

        // 六親ごとに、卦のどこに現れているか（伏神を含む）と旺衰を集める
        var nodes = new List<BramerelCycleNode>();
        // Nodes follow GenerationOrder, so the table rows come out in that same order.
        foreach (var rel in GenerationOrder)
        {
            var role = RoleOf(rel);
            var placements = new List<string>();
            var level3 = "";
            var level5 = "";

            if (role.Length > 0)
            {
                // The refs may include hidden lines, which get the の伏神 suffix in their placement
                // text.
                var refs = RefsOf(rel);
                foreach (var r in refs)
                    placements.Add(
                        $"{RationaleLabels.PosLabel(r.Pos)}{(r.IsHidden ? "の伏神" : "")}　{r.Branch.Kanji()}{Wuxing.OfBranch(r.Branch).Kanji()}");
                if (refs.Count > 0)
                {
                    // Only the first ref's strength is shown, even when the relation appears in
                    // several places.
                    level3 = RationaleLabels.Level3(refs[0].Strength.Level3);
                    level5 = RationaleLabels.Level5(refs[0].Strength.Level5);
                }
            }
            else
            {
                // 役割のない六親は本卦の爻から拾う
                foreach (var l in chart.Primary.Where(l => l.Relative == rel).OrderBy(l => l.Pos))
                    placements.Add($"{RationaleLabels.PosLabel(l.Pos)}　{l.Branch.Kanji()}{l.Element.Kanji()}");

                // The lowest-positioned matching line supplies the strength, which matches the
                // first placement listed above.
                var first = chart.Primary.Where(l => l.Relative == rel).OrderBy(l => l.Pos).FirstOrDefault();
                if (first is not null)
                {
                    // Pos is 1-based here, so Strengths must hold an entry for every line
                    // position.
                    var s = chart.Strengths[first.Pos - 1];
                    level3 = RationaleLabels.Level3(s.Level3);
                    level5 = RationaleLabels.Level5(s.Level5);
                }
            }

            // IsPresent only reflects whether any placement was found; the element label comes
            // from the palace whether or not the relation appears.
            nodes.Add(new BramerelCycleNode(
                rel, rel.Kanji(), ElementOf(chart.PrimaryHexagram.PalaceElement, rel).Kanji(),
                role, level3, level5, placements.Count > 0, placements));
        }

        // This check runs in the same order as RoleOf, so a relation's role label and its refs
        // always agree. As a local function it can be called by the loop above its declaration.
        IReadOnlyList<YongRef> RefsOf(Relative relative)
        {
            if (relative == roles.Yong) return yong.Yong;
            if (relative == roles.Yuan) return yong.Yuan;
            if (relative == roles.Ji) return yong.Ji;
            if (relative == roles.Chou) return yong.Chou;
            return Array.Empty<YongRef>();
        }

        return new BramerelCycleModel(
            RationaleLabels.PurposeLabel(chart.Purpose),
            chart.PrimaryHexagram.PalaceElement.Kanji(),
            yong.YongRelative,
            nodes);
    }

    public static IReadOnlyList<BramerelPremiumChapterRow> BuildRows(BramerelCycleModel model)
    {
        // The header row is marked by the __header__ label, and its four pipe-separated columns
        // line up with each node's Value.
        var rows = new List<BramerelPremiumChapterRow>
        {
            new("六親生剋サイクル", "__header__", "五行|役割|卦での位置|旺衰（月令）", "")
        };
        foreach (var n in model.Nodes)
        {
            var role = n.RoleLabel.Length == 0 ? "なし" : n.RoleLabel;
            var where = n.IsPresent ? string.Join("／", n.Placements) : "卦に現れず";
            // Only Level3Label is tested, so an empty Level3 shows ― even if Level5 has text.
            var level = n.Level3Label.Length == 0 ? "―" : $"{n.Level3Label}（{n.Level5Label}）";
            rows.Add(new BramerelPremiumChapterRow("六親生剋サイクル", n.RelativeLabel,
                $"{n.ElementLabel}|{role}|{where}|{level}", ""));
        }
        return rows;
    }
}
