/*
 * Picks the line or lines that stand for the question from the reading's purpose and the asker's
 * gender, then lists the lines of the relatives that help, harm or work against it. The table's
 * rule for the purpose decides whether the shi line itself or a relative is the target. Matching
 * lines on the hexagram are ranked by priority. If none appear, a hidden line is used. If there is
 * no hidden line either, the yong list stays empty. Reasons are added to the rationale in the
 * order the decisions are made. Strengths are read by `Pos - 1`, so they must be six entries in
 * position order.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>
/// 占的から用神（変化を測る実体）を選定する純関数。
/// 規則表は <see cref="IYongShenTable"/> で与えられ、Core は Infrastructure を参照しない。
/// </summary>
/// <remarks>
/// 選定優先順：(1) 卦に現れる用神六親を動爻優先→旬空/月破を避ける→世応臨を優先→
/// 月日生扶を優先→世に近い順で並べる /
/// (2) なければ伏神（飛神）/
/// (3) どれもなければ用神不在として理由に明記する。
/// 入力 strengths は爻位 pos=1..6 の昇順を前提とする（位置で引く）。
/// </remarks>
internal static class YongShenSelector
{
    /// <summary>
    /// Requires exactly one line flagged as shi. `Single` throws on zero or several. Every `Pos`
    /// must be 1..6, or the strength lookups go out of range.
    /// </summary>
    public static YongShenSet Select(
        Purpose purpose,
        FortuneKit.Domain.Gender gender,
        IReadOnlyList<Line> lines,
        IReadOnlyList<Strength> strengths,
        IYongShenTable table)
    {
        var rule = table.Rule(purpose);
        var rationale = new List<RationaleItem>
        {
            new("PURPOSE", $"占的「{rule.Label}」")
        };

        var shiLine = lines.Single(l => l.IsShi);

        // 1) 決め打ちの源を決める
        Relative? relative = null;       // 六親で狙う
        var useShi = false;              // 世爻そのものを用神にする
        // Shi mode ignores gender. Relative mode always takes `RelativeMale`. Auto mode chooses by
        // gender, and an unspecified gender falls back to the shi line.
        switch (rule.Mode)
        {
            case YongMode.Shi:
                useShi = true;
                rationale.Add(new RationaleItem("YONG_SHI", "世爻を用神とする"));
                break;
            case YongMode.Relative:
                relative = rule.RelativeMale;
                break;
            default: // Auto
                if (gender == FortuneKit.Domain.Gender.Male)
                {
                    relative = rule.RelativeMale;
                    rationale.Add(new RationaleItem("GENDER_MALE", "男性の占のため妻財を用神とする"));
                }
                else if (gender == FortuneKit.Domain.Gender.Female)
                {
                    relative = rule.RelativeFemale;
                    rationale.Add(new RationaleItem("GENDER_FEMALE", "女性の占のため官鬼を用神とする"));
                }
                else
                {
                    useShi = true;
                    rationale.Add(new RationaleItem("GENDER_UNKNOWN_FALLBACK_SHI",
                        "性別が未指定のため世爻を用神とする"));
                }
                break;
        }

        // 2) 卦上から用神を拾う
        var yong = new List<YongRef>();
        Relative yongRelative;

        // When the shi line is the yong, its own relative becomes the yong relative, and it is the
        // only entry in the list.
        if (useShi)
        {
            yongRelative = shiLine.Relative;
            yong.Add(ToRef(shiLine, strengths[shiLine.Pos - 1]));
        }
        else
        {
            // Only lines whose visible relative matches are considered here. Hidden lines are
            // looked at only when none match.
            yongRelative = relative!.Value;
            rationale.Add(new RationaleItem("YONG_RELATIVE",
                $"六親「{BramerelGlyphs.Kanji(yongRelative)}」を用神とする"));

            var onHex = lines.Where(l => l.Relative == yongRelative).ToList();
            if (onHex.Count > 0)
            {
                // Each key decides only ties of the one before it. For example, a moving line at
                // position 5 in xun kong still ranks above a static line at position 2 on the shi
                // line. With shi at 3, candidates at 2 and 4 are both distance 1, so position 2
                // comes first.
                var picked = onHex
                    .OrderBy(l => l.IsMoving ? 0 : 1)                 // 動爻を優先
                    .ThenBy(l => IsKongOrBroken(strengths[l.Pos - 1]) ? 1 : 0) // 旬空/月破は避ける
                    .ThenBy(l => (l.IsShi || l.IsYing) ? 0 : 1)       // 世応臨を優先
                    .ThenBy(l => IsSupported(strengths[l.Pos - 1]) ? 0 : 1)    // 月日生扶を優先
                    .ThenBy(l => Math.Abs(l.Pos - shiLine.Pos))       // 世に近い順
                    .ThenBy(l => l.Pos)                               // 完全同点は爻位昇順で安定化
                    .ToList();
                // Every match is kept with the best first, so `yong[0]` is the chosen line and the
                // rest are alternates.
                yong.AddRange(picked.Select(l => ToRef(l, strengths[l.Pos - 1])));
                // The ordering reason is recorded only when there was more than one candidate to
                // rank.
                if (onHex.Count > 1)
                {
                    rationale.Add(new RationaleItem("YONG_MULTI_S6_ORDER",
                        "用神が複数現れるため、動→非空破→世応臨→月日生扶→世に近い順で並べる"));
                }
            }
            else
            {
                // 伏神
                var hostLine = lines.FirstOrDefault(l => l.Hidden?.Relative == yongRelative);
                // Only the first line in input order whose hidden relative matches is used. Later
                // hosts with the same relative are ignored.
                var hidden = hostLine?.Hidden;
                if (hidden is not null)
                {
                    // The entry takes the host line's position with the hidden flag set and is
                    // never moving. It carries the hidden line's own strength, not `strengths[Pos
                    // - 1]`.
                    yong.Add(new YongRef(hostLine!.Pos, true, hidden.Relative, hidden.Stem, hidden.Branch,
                        false, hidden.Strength));
                    rationale.Add(new RationaleItem("YONG_HIDDEN_FUSHEN", "用神が卦に現れないため伏神を用いる"));
                }
                else
                {
                    // `yong` stays empty, but `yongRelative` is still set, so the role lists below
                    // are filled.
                    rationale.Add(new RationaleItem("YONG_ABSENT", "用神が卦にも伏神にも見つからない"));
                }
            }
        }

        var roles = table.Roles(yongRelative);
        // When the shi line is the yong, its position is excluded so it never shows up again among
        // the helping or opposing lines.
        var excludeSet = useShi ? new HashSet<int> { shiLine.Pos } : [];

        return new YongShenSet(
            purpose,
            gender,
            useShi,
            yongRelative,
            yong,
            RefsOf(lines, strengths, roles.Yuan, excludeSet),
            RefsOf(lines, strengths, roles.Ji, excludeSet),
            RefsOf(lines, strengths, roles.Chou, excludeSet),
            rationale);
    }

    /// <summary>
    /// Results follow the input order of `lines`, not the priority order used for `yong`.
    /// </summary>
    private static IReadOnlyList<YongRef> RefsOf(
        IReadOnlyList<Line> lines,
        IReadOnlyList<Strength> strengths,
        Relative relative,
        ISet<int> exclude) =>
        lines.Where(l => l.Relative == relative && !exclude.Contains(l.Pos))
             .Select(l => ToRef(l, strengths[l.Pos - 1]))
             .ToList();

    private static YongRef ToRef(Line line, Strength strength) =>
        new(line.Pos, false, line.Relative, line.Stem, line.Branch, line.IsMoving, strength);

    /// <summary>
    /// Either condition alone puts the line behind otherwise equal candidates in the ranking.
    /// </summary>
    private static bool IsKongOrBroken(Strength s) => s.Kong.IsXunKong || s.IsYueBreak;

    /// <summary>
    /// Supported means the five-level strength is Wang or Xiang, or any factor comes from the day
    /// (sheng, bi, he or bing).
    /// </summary>
    private static bool IsSupported(Strength s) =>
        s.Level5 is WangShuai5.Wang or WangShuai5.Xiang ||
        s.Factors.Any(f => f.Kind is FactorKind.DaySheng or FactorKind.DayBi or FactorKind.DayHe or FactorKind.DayBing);
}
