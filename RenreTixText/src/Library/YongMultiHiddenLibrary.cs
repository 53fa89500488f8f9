/*
 * Holds the readings on how the yong spirit shows itself: a relative appearing more than once,
 * the states found among such lines, a relative that only appears hidden, and the five relations
 * between a flying and a hidden line. Each group has its own key prefix before "|".
 */
namespace RenreTix.Text.Library;

/// <summary>
/// 用神の多現・伏蔵と飛伏の読み物。
/// キーは「多現|六親」「多現の状態|状態」「伏神|六親」「飛伏|関係」の形。
/// </summary>
public static class YongMultiHiddenLibrary
{
    /// <summary>
    /// Each of the 20 entries built below takes this constant as its first argument, so all four
    /// key groups share one category label.
    /// </summary>
    public const string Category = "用神の多現・伏神";

    /// <summary>
    /// Must stay above the index below it, because static initializers run in textual order.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } = Build();

    /// <summary>
    /// Keys are a group prefix, a "|" and a value, and each Find method adds the prefix itself. For
    /// example, FindMulti("妻財") looks up "多現|妻財" and FindFly("比和") looks up "飛伏|比和". Callers
    /// therefore pass only the part after "|". Because of the prefix, the same relative can sit in
    /// both the 多現 and 伏神 groups without a clash. Any value not listed, or written differently
    /// under the ordinal comparer, returns null.
    /// </summary>
    private static readonly Dictionary<string, PremiumReadingEntry> ByKey =
        Entries.ToDictionary(e => e.Key, StringComparer.Ordinal);

    /// <summary>用神の六親が卦中に複数現れるときの読み物。</summary>
    public static PremiumReadingEntry? FindMulti(string relative) => ByKey.GetValueOrDefault("多現|" + relative);

    /// <summary>多現の用神の状態（「動爻を含む」「すべて静」「旬空を含む」「月破を含む」「世爻と重なる」）の読み物。</summary>
    public static PremiumReadingEntry? FindMultiState(string state) => ByKey.GetValueOrDefault("多現の状態|" + state);

    /// <summary>用神の六親が伏神としてだけ現れるときの読み物。</summary>
    public static PremiumReadingEntry? FindHiddenYong(string relative) => ByKey.GetValueOrDefault("伏神|" + relative);

    /// <summary>飛神と伏神の関係（「飛来生伏」「伏去生飛」「飛来克伏」「伏克飛」「比和」）の読み物。</summary>
    public static PremiumReadingEntry? FindFly(string flyKey) => ByKey.GetValueOrDefault("飛伏|" + flyKey);

    /// <summary>
    /// There are four groups of five: the five relatives when more than one appears, five states of
    /// such lines, the same five relatives when only hidden, and the five flying and hidden
    /// relations. Within the two per-relative groups only the relative and its subject matter
    /// change, so a change to the shared sentences has to be copied into all five entries of that
    /// group.
    /// </summary>
    private static IReadOnlyList<PremiumReadingEntry> Build() =>
    [
        new(Category, "多現|父母", "父母が用神として複数現れる", "父母が卦中に二つ以上現れ、書類や住まい、目上の助けに関わる候補が複数ある形です。動いている爻、世爻にある爻、旺相の爻の順に主とする爻を選び、残りは背景の事情として読み添えます。"),
        new(Category, "多現|兄弟", "兄弟が用神として複数現れる", "兄弟が卦中に二つ以上現れ、同輩との関係や出ていくお金に関わる候補が複数ある形です。動いている爻、世爻にある爻、旺相の爻の順に主とする爻を選び、残りは背景の事情として読み添えます。"),
        new(Category, "多現|子孫", "子孫が用神として複数現れる", "子孫が卦中に二つ以上現れ、楽しみや安らぎ、目下との縁に関わる候補が複数ある形です。動いている爻、世爻にある爻、旺相の爻の順に主とする爻を選び、残りは背景の事情として読み添えます。"),
        new(Category, "多現|妻財", "妻財が用神として複数現れる", "妻財が卦中に二つ以上現れ、収入や財、暮らし向きに関わる候補が複数ある形です。動いている爻、世爻にある爻、旺相の爻の順に主とする爻を選び、残りは背景の事情として読み添えます。"),
        new(Category, "多現|官鬼", "官鬼が用神として複数現れる", "官鬼が卦中に二つ以上現れ、仕事や立場、気がかりごとに関わる候補が複数ある形です。動いている爻、世爻にある爻、旺相の爻の順に主とする爻を選び、残りは背景の事情として読み添えます。"),
        new(Category, "多現の状態|動爻を含む", "多現の用神に動爻を含む", "多現の用神のうちに動いている爻があれば、その爻を主として取ります。静かな爻は、背景の事情として読み添えます。"),
        new(Category, "多現の状態|すべて静", "多現の用神がすべて静か", "多現の用神がすべて静かなときは、旺相の爻や世爻に近い爻を主とします。日辰に冲されて動く時期を、事の動く目安として見ます。"),
        new(Category, "多現の状態|旬空を含む", "多現の用神に旬空を含む", "多現の用神に旬空の爻があるときは、その爻をしばらく力の出にくいものとして扱います。出旬や填実の時期に、改めて読み直します。"),
        new(Category, "多現の状態|月破を含む", "多現の用神に月破を含む", "多現の用神に月破の爻があるときは、破れた爻を当面の主から外します。填実や合の時期を待って、読み直します。"),
        new(Category, "多現の状態|世爻と重なる", "多現の用神が世爻と重なる", "多現の用神の一つが世爻にあるときは、事柄が自分の手の内にある形として、世爻の用神を主に読みます。"),
        new(Category, "伏神|父母", "用神の父母が伏す", "父母が卦中に現れず、伏神として飛神の下に隠れている形です。書類や住まい、目上の助けが表に出にくい状態として読みます。伏神が日辰や月建の助けを得るとき、また飛神が冲や空で開くときを、表に出る目安とします。"),
        new(Category, "伏神|兄弟", "用神の兄弟が伏す", "兄弟が卦中に現れず、伏神として飛神の下に隠れている形です。同輩との関係や出ていくお金が表に出にくい状態として読みます。伏神が日辰や月建の助けを得るとき、また飛神が冲や空で開くときを、表に出る目安とします。"),
        new(Category, "伏神|子孫", "用神の子孫が伏す", "子孫が卦中に現れず、伏神として飛神の下に隠れている形です。楽しみや安らぎ、目下との縁が表に出にくい状態として読みます。伏神が日辰や月建の助けを得るとき、また飛神が冲や空で開くときを、表に出る目安とします。"),
        new(Category, "伏神|妻財", "用神の妻財が伏す", "妻財が卦中に現れず、伏神として飛神の下に隠れている形です。収入や財、暮らし向きが表に出にくい状態として読みます。伏神が日辰や月建の助けを得るとき、また飛神が冲や空で開くときを、表に出る目安とします。"),
        new(Category, "伏神|官鬼", "用神の官鬼が伏す", "官鬼が卦中に現れず、伏神として飛神の下に隠れている形です。仕事や立場、気がかりごとが表に出にくい状態として読みます。伏神が日辰や月建の助けを得るとき、また飛神が冲や空で開くときを、表に出る目安とします。"),
        new(Category, "飛伏|飛来生伏", "飛来生伏（飛神が伏神を生ずる）", "飛神が伏神を生じる形で、隠れた事柄が上の爻から養われています。表に出るまで時間はかかっても、支えのある伏として読みます。"),
        new(Category, "飛伏|伏去生飛", "伏去生飛（伏神が飛神を生ずる）", "伏神が飛神を生じる形で、隠れた事柄の力が上の爻へ洩れています。伏神の力は減りやすく、表に出にくい伏として読みます。"),
        new(Category, "飛伏|飛来克伏", "飛来克伏（飛神が伏神を剋す）", "飛神が伏神を剋す形で、隠れた事柄が上から押さえられています。飛神が冲や空で弱まる時期を、表に出る目安として読みます。"),
        new(Category, "飛伏|伏克飛", "伏克飛（伏神が飛神を剋す）", "伏神が飛神を剋す形で、隠れた事柄が上の爻を押しのける力を持ちます。伏神が旺相なら、表に出やすい伏として読みます。"),
        new(Category, "飛伏|比和", "飛伏比和（飛神と伏神が同じ五行）", "飛神と伏神が同じ五行で並ぶ形です。互いに助け合う間柄として、伏神の旺衰をそのまま読みます。"),
    ];
}
