/*
 * Compares an earlier reading document with a re-analysed one and builds the diff content. When
 * there is no earlier record, it returns only the current summary, with each line row paired with
 * a dash and no changes listed. Otherwise each hexagram, usage-god (用神) and strength item is first
 * rendered as text by the helpers. The local Cmp then compares each pair ordinally. It counts the
 * equal ones and records the differing ones under their category and item. Finally the six lines
 * are paired by position, from the top line down.
 */
using RenreTix.Application.Readings;

namespace RenreTix.Application.Operations;

/// <summary>
/// 過去記録の再解析 ⇔ 初回記録の差分。
/// 「過去記録 ⇔ 再計算結果」。摘要＝月日＋本卦・宮・世応。
/// 行＝{ 項目 | 初回記録側 | 再解析側 }。出力＝{ 卦, 用神, 旺衰 }の各項目と爻ごとの比較。
/// </summary>
public static class BramerelDiffBuilder
{
    public static BramerelDiffContent Build(string customerName,
        BramerelReadingDocument? before, BramerelReadingDocument after)
    {
        if (before is null)
        {
            // 比較先がない（初回）。差分ではなく現在のサマリを表示する。
            return new BramerelDiffContent(customerName, false,
                after.Header.MomentJst, after.Header.MomentJst,
                "", Summarize(after), after.Header.ProfileDisplayName,
                Array.Empty<BramerelDiffChange>(), 0,
                after.Lines.OrderByDescending(l => l.Pos).Select(l => new BramerelDiffLineRow(
                    l.PosLabel, "―", LineText(after, l), false)).ToList());
        }

        var changes = new List<BramerelDiffChange>();
        int unchanged = 0;
        void Cmp(string category, string item, string b, string a)
        {
            // Equal items are only counted, never listed, so changes plus unchanged always totals
            // the ten Cmp calls made below.
            if (string.Equals(b, a, StringComparison.Ordinal)) { unchanged++; return; }
            changes.Add(new BramerelDiffChange(category, item, b, a));
        }

        var hb = before.Hexagram;
        var ha = after.Hexagram;
        Cmp("卦", "本卦", $"{hb.PrimaryName}（第{hb.PrimaryNo}卦）", $"{ha.PrimaryName}（第{ha.PrimaryNo}卦）");
        Cmp("卦", "変卦", hb.ChangedName ?? "なし（静卦）", ha.ChangedName ?? "なし（静卦）");
        Cmp("卦", "宮・卦次", hb.PalaceName + "・" + hb.GenerationLabel, ha.PalaceName + "・" + ha.GenerationLabel);
        Cmp("卦", "世応", $"世＝{RationaleLabels.PosLabel(hb.ShiPos)}　応＝{RationaleLabels.PosLabel(hb.YingPos)}",
            $"世＝{RationaleLabels.PosLabel(ha.ShiPos)}　応＝{RationaleLabels.PosLabel(ha.YingPos)}");
        Cmp("卦", "動爻", hb.MovingLabel, ha.MovingLabel);
        Cmp("用神", "占的", before.YongShen.PurposeLabel, after.YongShen.PurposeLabel);
        Cmp("用神", "用神", YongText(before), YongText(after));

        // 旺衰：用神と世爻
        var yongB = before.Strengths.FirstOrDefault(s => s.RoleLabel == "用神");
        var yongA = after.Strengths.FirstOrDefault(s => s.RoleLabel == "用神");
        Cmp("旺衰", "用神の旺衰", StrengthText(yongB), StrengthText(yongA));
        // If the earlier record has no row labelled 世爻, ShiStrength supplies the 用神 row, but only
        // for methods that place the usage god on the 世 line. Otherwise the side stays null and
        // prints as a dash.
        var shiB = before.Strengths.FirstOrDefault(s => s.RoleLabel == "世爻") ?? ShiStrength(before);
        var shiA = after.Strengths.FirstOrDefault(s => s.RoleLabel == "世爻") ?? ShiStrength(after);
        Cmp("旺衰", "世爻の旺衰", StrengthText(shiB), StrengthText(shiA));
        Cmp("旺衰", "用神の状態", before.Purpose.StateLabel, after.Purpose.StateLabel);

        var lines = new List<BramerelDiffLineRow>();
        foreach (var l in after.Lines.OrderByDescending(x => x.Pos))
        {
            // First throws if the earlier record has no line at this position, so both documents
            // must carry the same line positions.
            var bl = before.Lines.First(x => x.Pos == l.Pos);
            string b = LineText(before, bl);
            string a = LineText(after, l);
            // The changed flag rests on the whole cell text, so a change in relative, stem-branch,
            // strength or 世応 mark alone marks the row.
            lines.Add(new BramerelDiffLineRow(l.PosLabel, b, a, !string.Equals(b, a, StringComparison.Ordinal)));
        }

        return new BramerelDiffContent(customerName, true,
            before.Header.MomentJst, after.Header.MomentJst,
            Summarize(before), Summarize(after),
            after.Header.ProfileDisplayName, changes, unchanged, lines);
    }

    /// <summary>摘要＝月日＋本卦・宮・世応。</summary>
    private static string Summarize(BramerelReadingDocument d)
    {
        var h = d.Hexagram;
        string left = $"{d.Header.MomentJst:yyyy年M月d日 H時mm分}　{h.PrimaryName}（{h.PalaceName}・{h.GenerationLabel}）";
        // A null ChangedName means no moving line, so the summary ends in 静卦 instead of an arrow
        // to the changed hexagram.
        string right = h.ChangedName is null ? "の静卦" : $" → {h.ChangedName}";
        return left + right + $"　占的：{d.YongShen.PurposeLabel}";
    }

    /// <summary>用神＝看るべき対象（伏神は「の伏神」を付す）。</summary>
    private static string YongText(BramerelReadingDocument d)
    {
        var y = d.YongShen.Yong.FirstOrDefault();
        // Without a usage-god entry, only the expected relative is shown with a note that it does
        // not appear in the hexagram.
        if (y is null) return d.YongShen.YongRelative + "（卦に現れず）";
        // Only the last character of BranchElement is appended after the stem-branch.
        return $"{y.Relative}　{y.PosLabel}{(y.IsHidden ? "の伏神" : "")}　{y.GanZhi}{y.BranchElement[^1]}";
    }

    private static string StrengthText(BramerelStrengthRow? s) =>
        s is null ? "―" : $"{s.Level3Label}（月令：{s.Level5Label}）";

    private static BramerelStrengthRow? ShiStrength(BramerelReadingDocument d)
    {
        // 用神を世爻に置く占法では、用神の行を世爻の旺衰として使う
        if (!d.YongShen.UsesShi) return null;
        return d.Strengths.FirstOrDefault(s => s.RoleLabel == "用神");
    }

    /// <summary>差分表のセルに使う爻の記述（旺衰の三段階と世応の印を含める）。</summary>
    private static string LineText(BramerelReadingDocument d, BramerelLineRow l)
    {
        var s = d.Chart.Strengths[l.Pos - 1];
        // The 世 or 応 mark is wrapped in parentheses only when it is non-empty. Unmarked lines end
        // at the strength label.
        return $"{l.Relative} {l.GanZhi}{l.BranchElement[^1]}・{RationaleLabels.Level3(s.Level3)}"
             + (l.ShiYingMark.Length > 0 ? $"（{l.ShiYingMark}）" : "");
    }
}
