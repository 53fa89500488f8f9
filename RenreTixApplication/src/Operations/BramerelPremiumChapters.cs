/*
 * Assembles the rows of three premium chapters from a finished reading document and the text
 * repository. BuildCompleteGuide goes through every relative and every beast of the primary chart.
 * It then appends the hexagram-shape rows from BuildShapeGuide, or a single placeholder row when
 * no shape applies. BuildDomainReading emits a header row and one row per line position, with one
 * cell per life domain computed by RoleCell. It then adds one row per domain describing that
 * domain's use-god state. Where another chapter already prints a reading, the row points to that
 * chapter instead of repeating the text.
 */
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Text;
using RenreTix.Text.Models;

namespace RenreTix.Application.Operations;

/// <summary>
/// 特別鑑定の章（人生領域別の読み・六親／六獣／卦の形の完全ガイド）の行を組み立てる。
/// </summary>
public static class BramerelPremiumChapters
{
    public const string CycleKey = "yong-cycle";
    public const string DomainReadingKey = "domain-reading";
    public const string CompleteGuideKey = "complete-guide";

    public const string GroupCycle = "六親生剋サイクル";
    public const string GroupDomainMatrix = "六爻位×人生領域";
    public const string GroupDomainDetail = "人生領域の用神";
    public const string GroupRelativeGuide = "六親完全ガイド";
    public const string GroupBeastGuide = "六獣完全ガイド";
    public const string GroupShapeGuide = "卦の形ガイド（該当分）";

    /// <summary>
    /// Marks the first matrix row, whose column text holds the domain names joined by Separator
    /// rather than role cells.
    /// </summary>
    public const string HeaderLabel = "__header__";
    /// <summary>
    /// Header names and role cells are joined with this character as they are, without escaping, so
    /// a consumer splits on the same character.
    /// </summary>
    public const string Separator = "|";
    public const int CycleChartIndex = 4;

    // ============================================================
    // 完全ガイド — 六親 / 六獣 / 卦の形
    // ============================================================

    /// <summary>六親ごとの、宮の五行との関係と象意。</summary>
    public static readonly IReadOnlyList<(Relative Relative, string Definition, string Nature)> RelativeDefinitions = new[]
    {
        (Relative.Fumu, "我を生ずる五行", "文書・親・住まい・乗り物など"),
        (Relative.Xiongdi, "我と同じ五行（比和）", "兄弟・友人・同輩・競争相手など"),
        (Relative.Zisun, "我が生ずる五行", "子・部下・福徳・薬など"),
        (Relative.Qicai, "我が剋する五行", "金銭・妻（男性から見た恋人）・品物など"),
        (Relative.Guangui, "我を剋する五行", "仕事・地位・夫（女性から見た恋人）・病・災いなど"),
    };

    /// <summary>
    /// Falls back to BramerelMasters.Default when no masters are passed. Rows come out in a fixed
    /// order: five relative rows in RelativeDefinitions order, one row per Beast value, then the
    /// shape rows or a placeholder.
    /// </summary>
    public static IReadOnlyList<BramerelPremiumChapterRow> BuildCompleteGuide(BramerelReadingDocument doc, BramerelTextRepository text, BramerelMasters? masters = null)
    {
        var m = masters ?? BramerelMasters.Default;
        var chart = doc.Chart;
        var rows = new List<BramerelPremiumChapterRow>();

        // ---- 六親完全ガイド ----
        foreach (var (rel, definition, nature) in RelativeDefinitions)
        {
            var kanji = BramerelGlyphs.Kanji(rel);
            // The label shows which element this relative takes, derived by
            // BramerelYongCycle.ElementOf from the primary hexagram's palace element.
            var palaceEl = BramerelYongCycle.ElementOf(chart.PrimaryHexagram.PalaceElement, rel);

            // この六親がどの占的で用いられるか
            var purposeUses = new List<string>();
            // Every purpose is checked against its use-god rule. For example, a
            // Gender rule with male Qicai and female Guangui lists that purpose under Qicai with
            // （男性） and under Guangui with （女性）.
            foreach (var purpose in Enum.GetValues<Purpose>())
            {
                var rule = m.YongShen.Rule(purpose);
                if (rule.Mode == YongMode.Relative && rule.RelativeMale == rel)
                {
                    purposeUses.Add(RationaleLabels.PurposeLabel(purpose));
                }
                else if (rule.Mode == YongMode.Gender && rule.RelativeMale == rel && rule.RelativeFemale == rel)
                {
                    purposeUses.Add(RationaleLabels.PurposeLabel(purpose));
                }
                else if (rule.Mode == YongMode.Gender && rule.RelativeMale == rel)
                {
                    purposeUses.Add(RationaleLabels.PurposeLabel(purpose) + "（男性）");
                }
                else if (rule.Mode == YongMode.Gender && rule.RelativeFemale == rel)
                {
                    purposeUses.Add(RationaleLabels.PurposeLabel(purpose) + "（女性）");
                }
            }

            // この卦のこの六親（実位・伏神）の位置
            var actual = chart.Primary.Where(l => l.Relative == rel).OrderBy(l => l.Pos).ToList();
            // Lines with no hidden spirit have a null Hidden, which never equals rel, so they drop
            // out.
            var hidden = chart.Primary.Where(l => l.Hidden?.Relative == rel).OrderBy(l => l.Pos).ToList();

            var hereParts = new List<string>();
            foreach (var line in actual)
            {
                // Strengths is zero-based while Pos starts at one, so position 1 reads
                // Strengths[0].
                var s = chart.Strengths[line.Pos - 1];
                hereParts.Add($"{RationaleLabels.PosLabel(line.Pos)}（{BramerelGlyphs.Kanji(line.Branch)}{BramerelGlyphs.Kanji(line.Element)}・{RationaleLabels.Level3(s.Level3)}）");
            }
            foreach (var line in hidden)
            {
                hereParts.Add($"{RationaleLabels.PosLabel(line.Pos)}の下に伏神（{BramerelGlyphs.Kanji(line.Hidden!.Branch)}{BramerelGlyphs.Kanji(line.Hidden.Element)}）");
            }
            // When the relative appears neither on a line nor as a hidden spirit, a fixed sentence
            // replaces the position list.
            var here = hereParts.Count == 0 ? "この卦には現れていません（伏神にもありません）。" : string.Join("、", hereParts) + "。";

            var answer = $"象意：{nature}。\n" +
                         $"用神になる占的：{(purposeUses.Count == 0 ? "なし（世爻を用神とする占的でも、原神・忌神・仇神として読みます）" : string.Join("・", purposeUses))}。\n" +
                         $"この卦の位置：{here}";
            rows.Add(new BramerelPremiumChapterRow(GroupRelativeGuide, kanji, $"{definition}（この卦の宮では{BramerelGlyphs.Kanji(palaceEl)}）", answer));
        }

        // ---- 六獣完全ガイド ----
        var beastKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in doc.Beasts)
        {
            // Each beast already printed in the beast chapter is keyed as kanji|context. A
            // PositionLabel starting with 用神 counts as the use-god context, and every other label
            // counts as the world line.
            beastKeys.Add(b.BeastKanji + "|" + (b.PositionLabel.StartsWith("用神", StringComparison.Ordinal) ? "用神" : "世爻"));
        }
        // This is null when the use god sits on no line, so no line then gets the 用神 tag.
        var yongPos = chart.YongShen.Primary?.Pos;
        foreach (var beast in Enum.GetValues<Beast>())
        {
            var bk = BramerelGlyphs.Kanji(beast);
            // First throws if a Beast value sits on no primary line, so every beast must be placed
            // somewhere in the chart.
            var line = chart.Primary.First(l => l.Beast == beast);
            var tags = new List<string>();
            if (line.IsShi) { tags.Add("世爻"); }
            if (line.IsYing) { tags.Add("応爻"); }
            if (yongPos == line.Pos) { tags.Add("用神"); }
            var label = $"{RationaleLabels.PosLabel(line.Pos)}（{BramerelGlyphs.Kanji(line.Relative)} {BramerelGlyphs.Kanji(line.Branch)}{BramerelGlyphs.Kanji(line.Element)}）" + (tags.Count == 0 ? "" : "・" + string.Join("・", tags));

            // 六獣断の章にすでに載っている読み（用神・世爻に臨む獣）は、重複を避けてその章への参照に差し替える。
            var ans = new List<string>();
            // For each context the repository text is used, unless that beast and context pair was
            // already shown, in which case a pointer to the beast chapter replaces it. Contexts
            // with no stored text are skipped.
            foreach (var ctx in new[] { "用神", "世爻" })
            {
                var be = text.FindBeast(bk, ctx);
                if (be is null) { continue; }
                ans.Add(beastKeys.Contains(bk + "|" + ctx) ? ctx + "に臨むときの読みは、この卦では六獣断の章に掲載しています。" : be.Text);
            }
            ans.Add("この卦の位置：" + RationaleLabels.PosLabel(line.Pos) + "に配されています。");
            rows.Add(new BramerelPremiumChapterRow(GroupBeastGuide, bk, label, string.Join("\n", ans)));
        }

        // ---- 卦の形の成立要件 ----
        var shape = BuildShapeGuide(doc, text);
        // At least one row is always emitted for the shape group, so the section never comes out
        // empty.
        if (shape.Count == 0)
        {
            rows.Add(new BramerelPremiumChapterRow(GroupShapeGuide, "該当する卦の形なし", "―", "この卦には、六合卦・六冲卦・遊魂卦・帰魂卦・卦反吟・卦伏吟のいずれも現れていません。"));
        }
        else
        {
            rows.AddRange(shape);
        }
        return rows;
    }

    /// <summary>
    /// Checks shapes in a fixed order (六合, 六冲, 遊魂, 帰魂, 反吟, 伏吟) and adds a row for each one that
    /// holds, so several can appear together.
    /// </summary>
    private static List<BramerelPremiumChapterRow> BuildShapeGuide(BramerelReadingDocument doc, BramerelTextRepository text)
    {
        var chart = doc.Chart;
        var hex = chart.PrimaryHexagram;
        var shape = chart.Shape;
        var rows = new List<BramerelPremiumChapterRow>();

        void Add(string name, string where)
        {
            // The glossary is searched under 反吟 and 伏吟 for the two changing shapes. The meaning
            // line is put in front only when a term with non-empty meaning is found.
            var term = text.FindGlossaryTerm(name switch { "卦反吟" => "反吟", "卦伏吟" => "伏吟", _ => name });
            // Every name passed to Add must be a key of ShapeConditions, or the indexer throws.
            var answer = "成立の条件：" + ShapeConditions[name] + "\n" + "この卦：" + where;
            if (!string.IsNullOrEmpty(term?.Meaning))
            {
                answer = "用語の意味：" + term!.Meaning + "\n" + answer;
            }
            rows.Add(new BramerelPremiumChapterRow(GroupShapeGuide, name, hex.Name + "（" + BramerelGlyphs.Kanji(hex.Palace) + "宮）", answer));
        }

        if (hex.IsLiuHe) { Add("六合卦", $"本卦{hex.Name}が六合卦にあたります。"); }
        if (hex.IsLiuChong) { Add("六冲卦", $"本卦{hex.Name}が六冲卦にあたります。"); }
        if (hex.Generation == Generation.YouHun) { Add("遊魂卦", $"本卦{hex.Name}は{BramerelGlyphs.Kanji(hex.Palace)}宮の遊魂にあたります。"); }
        if (hex.Generation == Generation.GuiHun) { Add("帰魂卦", $"本卦{hex.Name}は{BramerelGlyphs.Kanji(hex.Palace)}宮の帰魂にあたります。"); }
        if (shape.FanYinGua)
        {
            // With no changed chart the ?. yields null, which interpolates as empty text. The list
            // of positions is added only when specific lines were recorded.
            var points = shape.FanYinYao.Count == 0
                ? $"本卦{hex.Name}から変卦{chart.Changed?.Hexagram.Name}への変化が該当します。"
                : $"本卦{hex.Name}から変卦{chart.Changed?.Hexagram.Name}への変化が該当します（動爻が冲に化す爻：{string.Join("・", shape.FanYinYao.Select(RationaleLabels.PosLabel))}）。";
            Add("卦反吟", points);
        }
        if (shape.FuYinGua)
        {
            var points = shape.FuYinYao.Count == 0
                ? $"本卦{hex.Name}から変卦{chart.Changed?.Hexagram.Name}への変化が該当します。"
                : $"本卦{hex.Name}から変卦{chart.Changed?.Hexagram.Name}への変化が該当します（同じ支に化す爻：{string.Join("・", shape.FuYinYao.Select(RationaleLabels.PosLabel))}）。";
            Add("卦伏吟", points);
        }
        return rows;
    }

    // ============================================================
    // 人生領域別の読み（行=六爻位、列=五つの人生領域）
    // ============================================================

    /// <summary>人生領域（総合/恋愛/仕事/金運/健康）と、その占的・鑑定文のキー。</summary>
    public static readonly IReadOnlyList<(string Name, Purpose Purpose, string Key)> Domains = new[]
    {
        ("総合", Purpose.Fortune, "general"),
        ("恋愛", Purpose.Love, "love"),
        ("仕事", Purpose.Work, "work"),
        ("金運", Purpose.Money, "money"),
        ("健康", Purpose.HealthSelf, "health"),
    };

    /// <summary>
    /// chartFor is called once for each domain other than the reading's own, which reuses
    /// doc.Chart. The charts list keeps Domains order, so matrix column i and detail row i both
    /// describe Domains[i].
    /// </summary>
    public static IReadOnlyList<BramerelPremiumChapterRow> BuildDomainReading(BramerelReadingDocument doc, BramerelTextRepository text, Func<Purpose, BramerelChart> chartFor)
    {
        var rows = new List<BramerelPremiumChapterRow>();
        rows.Add(new BramerelPremiumChapterRow(GroupDomainMatrix, HeaderLabel, string.Join(Separator, Domains.Select(d => d.Name)), ""));
        // This key is compared with each domain's Name, so the reading's own chart is reused only
        // when DomainKey yields one of those names, such as 恋愛. Otherwise every column is built
        // through chartFor.
        var currentDomain = BramerelDeepDive.DomainKey(doc.Chart.Purpose);
        var charts = Domains.Select(d => d.Name == currentDomain ? doc.Chart : chartFor(d.Purpose)).ToList();

        // Matrix rows run from the highest position down to position 1.
        foreach (var line in doc.Lines.OrderByDescending(l => l.Pos))
        {
            var cells = new List<string>();
            foreach (var chart in charts)
            {
                cells.Add(RoleCell(chart, line.Pos));
            }
            // BranchElement[^1] keeps only its final character, so an empty BranchElement would
            // throw.
            var label = line.PosLabel + (line.ShiYingMark.Length > 0 ? "（" + line.ShiYingMark + "）" : "") + "\u3000" + line.Relative + " " + line.GanZhi + line.BranchElement[^1];
            rows.Add(new BramerelPremiumChapterRow(GroupDomainMatrix, label, string.Join(Separator, cells), ""));
        }

        // 人生領域別の用神の状態
        for (var index = 0; index < Domains.Count; index++)
        {
            var (domain, _, key) = Domains[index];
            var chart = charts[index];
            var primary = chart.YongShen.Primary;
            string state;
            string answer;
            // With no use god on a line or hidden spirit, the state shows only the relative that
            // was sought, and a fixed advice text is used.
            if (primary is null)
            {
                state = "用神：" + BramerelGlyphs.Kanji(chart.YongShen.YongRelative) + "（卦にも伏神にも現れません）";
                answer = "用神が卦にも伏神にも現れない配置です。この領域は表に出にくい形として、日を改めて立て直すと読み取りやすくなります。";
            }
            else
            {
                // The state key combines the use god's strength with the relations found at its
                // position, taking its hidden and moving flags into account.
                var yongState = BramerelTextKeys.YongState(primary.Strength, BramerelDocumentParts.RelationsOf(chart, primary.Pos, primary.IsHidden, primary.IsMoving));
                // When the use god is the world line, the label names the world line instead of a
                // relative.
                var who = (chart.YongShen.UsesShi ? "世爻を用神" : BramerelGlyphs.Kanji(primary.Relative) + "を用神");
                state = $"{who}（{RationaleLabels.PosLabel(primary.Pos)}{(primary.IsHidden ? "の伏神" : "")}・{BramerelGlyphs.Kanji(primary.Branch)}{BramerelGlyphs.Kanji(Wuxing.OfBranch(primary.Branch))}）"
                      + $"\u3000{RationaleLabels.Level3(primary.Strength.Level3)}（月令：{RationaleLabels.Level5(primary.Strength.Level5)}）\u3000状態：{RationaleLabels.StateLabel(yongState)}";
                // The reading's own domain only refers to the purpose chapter. Other domains look
                // up text by relative kanji, state and domain key, and fall back to a not-found
                // sentence.
                answer = domain == currentDomain
                    ? "この領域は、お尋ねの占的にあたります。読みは「占的別の鑑定」の章に掲載しています。"
                    : text.FindYongState(BramerelGlyphs.Kanji(primary.Relative), yongState, key)?.Text ?? "この組合せの鑑定文が見つかりませんでした。";
            }
            rows.Add(new BramerelPremiumChapterRow(GroupDomainDetail, domain, state, answer));
        }
        return rows;
    }

    /// <summary>ある爻（爻位番号）が、ある占的の盤で、用神・原神・忌神・仇神のどれにあたるかの表示。どれでもなければ「―」。</summary>
    private static string RoleCell(BramerelChart chart, int pos)
    {
        // The strength is taken from the line itself and printed only for visible roles.
        var s = chart.Strengths[pos - 1];
        string Role(string roleName, bool isHidden) => isHidden ? $"伏神が{roleName}" : $"{roleName}・{RationaleLabels.Level3(s.Level3)}";

        var yong = chart.YongShen;
        var order = new[]
        {
            ("用神", (IReadOnlyList<YongRef>)yong.Yong),
            ("原神", yong.Yuan),
            ("忌神", yong.Ji),
            ("仇神", yong.Chou),
        };
        // All four role lists are searched for visible entries before any hidden one. A line that
        // is visibly 忌神 but hides the 用神 therefore shows 忌神, and within each pass 用神, 原神, 忌神, 仇神
        // decides ties.
        foreach (var (roleName, list) in order)
        {
            if (list.FirstOrDefault(r => r.Pos == pos && !r.IsHidden) is not null) { return Role(roleName, false); }
        }
        foreach (var (roleName, list) in order)
        {
            if (list.FirstOrDefault(r => r.Pos == pos && r.IsHidden) is not null) { return Role(roleName, true); }
        }
        // The dash marks a line that plays none of the four roles in this domain's chart.
        return "―";
    }

    // ============================================================
    // 卦の形の成立条件
    // ============================================================

    /// <summary>卦の形ガイドの「成立の条件」。</summary>
    public static readonly IReadOnlyDictionary<string, string> ShapeConditions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["六合卦"] = "内卦と外卦の対応する爻（初爻と四爻・二爻と五爻・三爻と上爻）の地支が、すべて六合の関係で結ばれている卦。",
        ["六冲卦"] = "内卦と外卦の対応する爻（初爻と四爻・二爻と五爻・三爻と上爻）の地支が、すべて六冲の関係で向き合っている卦。",
        ["遊魂卦"] = "八宮の卦次（本宮・一世〜五世・遊魂・帰魂）の七番目にあたる卦。",
        ["帰魂卦"] = "八宮の卦次（本宮・一世〜五世・遊魂・帰魂）の八番目にあたる卦。",
        ["卦反吟"] = "内卦または外卦が、乾⇔巽・坎⇔離・艮⇔坤・震⇔兌の組み合わせの経卦へ変わっている本卦と変卦。",
        ["卦伏吟"] = "内卦または外卦が変わり、変わった側の三爻の地支が本卦と同じ並びになっている本卦と変卦。",
    };
}
