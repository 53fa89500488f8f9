/*
 * Holds one reading for each timing rule of the core masters (yingqi_rules.csv), keyed by the
 * rule id itself.
 */
namespace RenreTix.Text.Library;

/// <summary>
/// 応期規則ごとの読み物。
/// キーは応期規則の ID（例: 「YQ01」）。
/// </summary>
public static class YingqiRuleLibrary
{
    /// <summary>
    /// Every entry built below passes this constant as its first argument, so all 25 readings carry
    /// the same category, and a change here relabels them all at once.
    /// </summary>
    public const string Category = "応期の規則";

    /// <summary>
    /// Must stay above the index below it, because static initializers run in textual order.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } = Build();

    /// <summary>
    /// ToDictionary throws on a repeated key, so a repeated rule id in Build would make the class
    /// fail to initialize on first use. The ordinal comparer matches ids character for character,
    /// so FindByRule("YQ01") finds an entry but "yq01" or a full-width "ＹＱ０１" returns null.
    /// </summary>
    private static readonly Dictionary<string, PremiumReadingEntry> ByKey =
        Entries.ToDictionary(e => e.Key, StringComparer.Ordinal);

    /// <summary>応期規則の ID で読み物を引く。無ければ null。</summary>
    public static PremiumReadingEntry? FindByRule(string ruleId) => ByKey.GetValueOrDefault(ruleId);

    /// <summary>
    /// The ids run from YQ01 to YQ25 and are grouped by the yong spirit's state: strong and still,
    /// moving, too strong, weak, in its tomb, held by combination, month-broken, void, advancing,
    /// retreating, overcome, and the last two on the shi line and the yuan spirit. A new rule needs
    /// a new line here with an id not used yet.
    /// </summary>
    private static IReadOnlyList<PremiumReadingEntry> Build() =>
    [
        new(Category, "YQ01", "旺静の用神と値日・値月", "旺相して静かな用神は、力はあっても自ら動かない形です。用神と同じ支が巡る日や月に、事が表に出やすいと見ます。"),
        new(Category, "YQ02", "旺静の用神と冲", "旺相して静かな用神は、冲に逢うと暗動して動き出します。用神の支を冲する日や月を、動きの目安として見ます。"),
        new(Category, "YQ03", "発動の用神と本爻・変爻の値", "発動した用神は、すでに動き始めた事柄を表します。本爻の支と変爻の支にあたる日や月を、事が形になる目安とします。"),
        new(Category, "YQ04", "発動の用神と合", "発動した用神は、合に逢うと留まって落ち着きます。用神の支と合する日や月を、事がまとまる目安とします。"),
        new(Category, "YQ05", "発動の用神と変爻の合", "発動した用神は、変わった先の支とも縁を持ちます。変爻と合する支の日や月を、事がまとまる目安に加えます。"),
        new(Category, "YQ06", "太旺の用神と入墓", "勢いの強すぎる用神は、かえって収まりどころを求めます。用神が墓に入る日や月を、事が落ち着く目安とします。"),
        new(Category, "YQ07", "太旺の用神と冲", "勢いの強すぎる用神は、冲に逢うと力が散って動きに転じます。用神の支を冲する日や月も目安に加えます。"),
        new(Category, "YQ08", "休囚の用神と生", "休囚の用神は、自力では動きにくい形です。用神を生じる支が巡る日や月に力を得て、事が動き出すと見ます。"),
        new(Category, "YQ09", "休囚の用神と旺", "休囚の用神は、同じ五行の支が巡ると力を取り戻します。用神と同じ五行の日や月を目安とします。"),
        new(Category, "YQ10", "入墓の用神と開墓", "墓に入った用神は、閉じ込められて動けない形です。その墓の支を冲して開く日や月を、事が動き出す目安とします。"),
        new(Category, "YQ11", "合住の用神と合神の冲開", "合に留められた用神は、結ばれたまま動けない形です。合の相手を冲して解く日や月を、事が動き出す目安とします。"),
        new(Category, "YQ12", "合住の用神と冲", "合に留められた用神は、用神自身が冲に逢うことでも合が解けます。用神の支を冲する日や月も目安に加えます。"),
        new(Category, "YQ13", "月破の用神と填実", "月破の用神は、その月の間は力を持たない形です。同じ支が巡って破れを埋める日や月を、事が形を取り戻す目安とします。"),
        new(Category, "YQ14", "月破の用神と合", "月破の用神は、合に逢うと破れが補われます。用神の支と合する日や月も目安に加えます。"),
        new(Category, "YQ15", "月破の用神と出月", "月破は、その月の間の破れとされます。破れをもたらした月が過ぎた後（出月）を、事が動き出す目安とします。"),
        new(Category, "YQ16", "旬空の用神と填実", "旬空の用神は、いまは中身が伴わない形です。同じ支が巡って空が埋まる日を、事が表に出る目安とします。"),
        new(Category, "YQ17", "旬空の用神と冲空", "旬空の用神は、冲に逢うと空から起こされます。用神の支を冲する日（冲空）も目安に加えます。"),
        new(Category, "YQ18", "旬空の用神と出旬", "旬空は、その旬の間の空とされます。いまの旬が明けた後（出旬）を、事が動き出す目安とします。"),
        new(Category, "YQ19", "進神の用神と本爻・変爻の値", "進神となった用神は、勢いを増しながら進む形です。本爻と変爻の支にあたる日や月を、事が形になる目安とします。"),
        new(Category, "YQ20", "退神の用神と生", "退神となった用神は、勢いが引いていく形です。用神を生じる支の日や月に、勢いを取り戻すと見ます。"),
        new(Category, "YQ21", "退神の用神と合", "退神となった用神は、合に逢うと退きが留まります。用神の支と合する日や月を、事が踏みとどまる目安とします。"),
        new(Category, "YQ22", "剋される用神と克神の冲", "動爻に剋される用神は、剋す爻の力が弱まるときに息を吹き返します。剋す爻の支を冲する日や月を目安とします。"),
        new(Category, "YQ23", "剋される用神と克神の生", "動爻に剋される用神は、剋す爻が生を得て強まる日や月に、障りが表に出やすいと見ます。その時期は備えを厚くします。"),
        new(Category, "YQ24", "世空と原神の発動", "世爻が空で原神が発動しているときは、自分の側が整う前に支えが動き出す形です。原神と同じ支の日や月を目安とします。"),
        new(Category, "YQ25", "世弱と原神の冲", "世爻が弱く原神が静かなときは、支えが眠ったままの形です。原神の支を冲して動かす日や月を、支えが動き出す目安とします。"),
    ];
}
