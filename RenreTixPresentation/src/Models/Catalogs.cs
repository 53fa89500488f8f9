/*
 * Maps domain enums to the strings shown in combo boxes and maps a chosen string back to its
 * value. Label lists are built from the value lists in the same order, so one combo index selects
 * the same position in both. Hint methods return ready-to-show text for the current choice.
 */
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;

namespace RenreTix.Presentation.Models;

/// <summary>決断目的の表示名と逆引き（View.cs PurposeCombo）。</summary>
public static class PurposeCatalog
{
    /// <summary>
    /// Compatibility is filtered out, so the combo never offers it; the other values keep enum declaration
    /// order.
    /// </summary>
    public static IReadOnlyList<Purpose> All { get; } =
        Enum.GetValues<Purpose>().Where(p => p != Purpose.Compatibility).ToArray();

    public static IReadOnlyList<string> Labels { get; } =
        All.Select(RationaleLabels.PurposeLabel).ToArray();

    public const Purpose TrialPurpose = default;

    public static string LabelOf(Purpose purpose) => RationaleLabels.PurposeLabel(purpose);

    /// <summary>
    /// An unmatched label yields default(Purpose), the zero value, which need not be one of All;
    /// with duplicate labels the first in All wins.
    /// </summary>
    public static Purpose OfLabel(string label)
        => All.FirstOrDefault(p => RationaleLabels.PurposeLabel(p) == label);

    /// <summary>選択中の目的の用神ヒント文（View.cs PurposeHint）。</summary>
    public static string Hint(BramerelMasters masters, Purpose purpose)
    {
        // Any exception from the rule lookup or the label formatting gives an empty hint instead
        // of failing the view.
        try
        {
            var r = masters.YongShen.Rule(purpose);
            // Gender mode falls back to Wealth for men and Officer for women when a relative is
            // unset; every other mode except world uses RelativeMale, or the zero Relative if it
            // is null.
            var head = r.Mode switch
            {
                YongMode.Shi => "用神：世爻",
                YongMode.Gender => $"用神：男性は{BramerelGlyphs.Kanji(r.RelativeMale ?? Relative.Qicai)}・女性は{BramerelGlyphs.Kanji(r.RelativeFemale ?? Relative.Guangui)}",
                _ => $"用神：{BramerelGlyphs.Kanji(r.RelativeMale.GetValueOrDefault())}"
            };
            return string.IsNullOrWhiteSpace(r.Aux) ? head : $"{head}（{r.Aux}）";
        }
        catch
        {
            return "";
        }
    }
}

/// <summary>卦の作り方の表示名と逆引き（View.cs CastMethodCombo）。</summary>
public static class CastMethodCatalog
{
    public static IReadOnlyList<CastMethod> All { get; } = [CastMethod.Coin, CastMethod.Manual];
    public static IReadOnlyList<string> Labels { get; } = All.Select(m => m.Label()).ToArray();

    public static CastMethod OfLabel(string label)
        => All.FirstOrDefault(m => m.Label() == label);

    /// <summary>選択中の作り方のヒント文（View.cs CastMethodHint）。</summary>
    public static string Hint(CastMethod method) => method switch
    {
        CastMethod.Coin => "三枚の銅貨を六回投げた結果を再現します。「鑑定実行」を押すたびに新しい卦を立てます。",
        _ => "初爻から上爻の順に、6（老陰）・7（少陽）・8（少陰）・9（老陽）の数字を6つ並べて入力します。実際に投げた銅貨の結果をそのまま入れられます。"
    };
}

/// <summary>ルール基盤設定（RuleSet.cs）の選択肢と、保存する列挙値の対応。</summary>
public static class RuleSetAxisLabels
{
    /// <summary>
    /// Labels come out in axis order, so a combo index also indexes the axis array.
    /// </summary>
    public static IReadOnlyList<string> Labels<T>((string Label, T Value)[] axis) =>
        axis.Select(a => a.Label).ToArray();

    /// <summary>保存値で選択肢の表示文を引く。無ければ既定値の表示文。</summary>
    public static string LabelOf<T>((string Label, T Value)[] axis, T value) =>
        (axis.FirstOrDefault(a => a.Value!.Equals(value)).Label) ?? axis[0].Label;

    /// <summary>表示文から保存値。無ければ既定値。</summary>
    public static T Parse<T>((string Label, T Value)[] axis, string label) =>
        (axis.FirstOrDefault(a => a.Label == label)) is { Label: not null } hit ? hit.Value : axis[0].Value;

    /// <summary>
    /// The first entry of each axis is the default. LabelOf and Parse fall back to it when a lookup
    /// misses, because a missed FirstOrDefault returns a tuple whose Label is null.
    /// </summary>
    public static readonly (string Label, DayBoundaryMode Value)[] Day =
    [
        ("23時から翌日扱い（子初換日・標準）", DayBoundaryMode.LateZiNextDay),
        ("0時で切替", DayBoundaryMode.Midnight),
    ];

    public static readonly (string Label, WangShuaiLevels Value)[] WangShuai =
    [
        ("旺・平・弱の3段で表示（標準）", WangShuaiLevels.Three),
        ("旺相休囚死の5段で表示", WangShuaiLevels.Five),
    ];

    public static readonly (string Label, ChangedLinePalace Value)[] ChangedPalace =
    [
        ("本卦の宮を基準にする（標準）", ChangedLinePalace.Primary),
        ("変卦の宮を基準にする", ChangedLinePalace.Changed),
    ];

    public static readonly (string Label, KakushinMode Value)[] Kakushin =
    [
        ("卦身は表示しない（標準）", KakushinMode.Off),
        ("卦身を参考表示する", KakushinMode.Show),
    ];

    public static readonly (string Label, JinshinPairs Value)[] Jinshin =
    [
        ("進退神は8組（標準）", JinshinPairs.S1Eight),
        ("進退神は7組（戌丑組を除く）", JinshinPairs.S2Seven),
    ];
}
