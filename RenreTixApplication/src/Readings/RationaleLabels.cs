/*
 * Maps reading values (enums, rule codes, state strings and line positions) to fixed Japanese
 * display text, each through one switch or lookup. Every switch has a catch-all default, so
 * unknown or newly added values get a generic label instead of throwing. ThemeKey reduces purposes
 * to a few string keys that ThemeLabel turns back into text, so the two must agree on key
 * spellings. FactorLabel builds on PosLabel and ChangeRelationLabel, and ProfileSummary builds on
 * DayBoundaryLabel, so rewording those changes the composed text too. Only SelectionRationale and
 * TimingBasis use outside data: the item's own text and the text repository.
 */
using RenreTix.Core.Domain;
using RenreTix.Text;
using FortuneKit.Domain;

namespace RenreTix.Application.Readings;

/// <summary>命理と無関係な表示ラベル（画面・テキスト生成で共用する）。</summary>
public static class RationaleLabels
{
    /// <summary>
    /// Index 0 holds position 1, so PosLabel subtracts one before indexing.
    /// </summary>
    private static readonly string[] PosNames = ["初爻", "二爻", "三爻", "四爻", "五爻", "上爻"];

    /// <summary>
    /// Positions outside 1 to 6 return the fallback instead of throwing. This includes the 0 that
    /// FactorLabel passes when a source position is missing. For example, pos 6 reads PosNames[5].
    /// </summary>
    public static string PosLabel(int pos) =>
        pos is >= 1 and <= 6 ? PosNames[pos - 1] : "不明の爻";

    /// <summary>
    /// Any purpose not listed here falls to the generic default label.
    /// </summary>
    public static string PurposeLabel(Purpose purpose) => purpose switch
    {
        Purpose.Fortune => "自分の運勢",
        Purpose.Love => "恋愛・結婚",
        Purpose.Work => "仕事・転職",
        Purpose.Exam => "試験・資格",
        Purpose.Money => "金運・商売",
        Purpose.HealthSelf => "健康（自分）",
        Purpose.HealthElder => "健康（目上）",
        Purpose.HealthChild => "健康（子）",
        Purpose.HealthHusband => "健康（夫）",
        Purpose.HealthWife => "健康（妻）",
        Purpose.HealthSibling => "健康（兄弟）",
        Purpose.LostItem => "失せ物",
        Purpose.WeatherRain => "天候（雨）",
        Purpose.WeatherClear => "天候（晴）",
        Purpose.WeatherWind => "天候（順風）",
        Purpose.WeatherThunder => "天候（逆風・雷電）",
        Purpose.Housing => "住まい・不動産",
        Purpose.Contract => "契約・書類",
        Purpose.Child => "子ども・出産",
        Purpose.Lawsuit => "訴訟・紛争",
        Purpose.Travel => "旅行・出行",
        Purpose.Friend => "友人・人間関係",
        Purpose.Compatibility => "相性",
        _ => "占的",
    };

    /// <summary>
    /// Every key returned here must be one that ThemeLabel knows. Compatibility shares the love
    /// key, and Fortune, Housing and all weather purposes fall to "general".
    /// </summary>
    public static string ThemeKey(Purpose purpose) => purpose switch
    {
        Purpose.Love or Purpose.Compatibility => "love",
        Purpose.Work => "work",
        Purpose.Exam => "exam",
        Purpose.Money => "money",
        Purpose.HealthSelf or Purpose.HealthElder or Purpose.HealthChild
            or Purpose.HealthHusband or Purpose.HealthWife or Purpose.HealthSibling => "health",
        Purpose.LostItem => "lost",
        Purpose.Contract or Purpose.Child or Purpose.Lawsuit or Purpose.Travel
            or Purpose.Friend => "relation",
        _ => "general",
    };

    /// <summary>
    /// Any unrecognised key, including "general" itself, gets the overall label, so a misspelled
    /// key quietly shows as general.
    /// </summary>
    public static string ThemeLabel(string themeKey) => themeKey switch
    {
        "love" => "恋愛・結婚",
        "work" => "仕事・転職",
        "money" => "金運",
        "health" => "健康",
        "relation" => "対人",
        "lost" => "失物",
        "exam" => "試験・学業",
        _ => "総合",
    };

    public static string GenderLabel(Gender gender) => gender switch
    {
        Gender.Male => "男性",
        Gender.Female => "女性",
        _ => "未指定",
    };

    /// <summary>
    /// Every mode other than Midnight is shown with the 23-hour label, including any mode added
    /// later.
    /// </summary>
    public static string DayBoundaryLabel(DayBoundaryMode mode) =>
        mode == DayBoundaryMode.Midnight ? "0時切替" : "23時切替（子初換日）";

    public static string Level3(WangShuai3 level) => BramerelGlyphs.Kanji(level);
    public static string Level5(WangShuai5 level) => BramerelGlyphs.Kanji(level);

    /// <summary>
    /// State codes are lowercase strings; an unknown code gets the generic state label.
    /// </summary>
    public static string StateLabel(string state) => state switch
    {
        "wang" => "旺相",
        "ruo" => "休囚",
        "kong" => "旬空",
        "po" => "月破・日破",
        "huasheng" => "動いて生・進に化す",
        "huake" => "動いて剋・退・墓絶空破に化す",
        _ => "状態",
    };

    /// <summary>
    /// The default covers both the equal-element case and any unmatched value.
    /// </summary>
    public static string FlyRelationLabel(FlyRelation relation) => relation switch
    {
        FlyRelation.FlyGeneratesHidden => "飛来生伏",
        FlyRelation.HiddenGeneratesFly => "伏去生飛",
        FlyRelation.FlyOvercomesHidden => "飛来克伏",
        FlyRelation.HiddenOvercomesFly => "伏克飛",
        _ => "比和",
    };

    public static string ChangeRelationLabel(ChangeRelation relation) => relation switch
    {
        ChangeRelation.DongSheng => "動爻が変爻を生ず",
        ChangeRelation.DongKe => "動爻が変爻を剋す",
        ChangeRelation.BiHe => "比和",
        ChangeRelation.JinShen => "進神",
        ChangeRelation.TuiShen => "退神",
        ChangeRelation.HuaMu => "化墓",
        ChangeRelation.HuaJue => "化絶",
        ChangeRelation.HuaKong => "化空",
        ChangeRelation.HuaPo => "化破",
        ChangeRelation.HuaHe => "化合",
        ChangeRelation.HuaChong => "化冲",
        ChangeRelation.FuYin => "爻伏吟",
        ChangeRelation.HuiTouSheng => "回頭生",
        ChangeRelation.HuiTouKe => "回頭剋",
        _ => "動変",
    };

    public static string ShiYingLabel(ShiYingRelation relation) => relation switch
    {
        ShiYingRelation.YingGeneratesShi => "応が世を生ずる",
        ShiYingRelation.ShiGeneratesYing => "世が応を生ずる",
        ShiYingRelation.ShiOvercomesYing => "世が応を剋す",
        ShiYingRelation.YingOvercomesShi => "応が世を剋す",
        _ => "世応比和",
    };

    /// <summary>
    /// A moving factor with a null SourcePos passes 0 to PosLabel and so reads as an unknown
    /// position. Change appends a colon and the change label only when Change has a value.
    /// For example, Change = JinShen gives the base text followed by "：進神".
    /// </summary>
    public static string FactorLabel(StrengthFactor factor) => factor.Kind switch
    {
        FactorKind.MonthSheng => "月建に生じられる",
        FactorKind.MonthBi => "月建と同じ五行（比和）",
        FactorKind.MonthKe => "月建に剋される",
        FactorKind.MonthHe => "月建と合する",
        FactorKind.MonthBreak => "月建に冲される（月破）",
        FactorKind.MonthBing => "月建と同じ支（月併）",
        FactorKind.MonthMu => "月建が自身の墓にあたる",
        FactorKind.DaySheng => "日辰に生じられる",
        FactorKind.DayBi => "日辰と同じ五行（比和）",
        FactorKind.DayKe => "日辰に剋される",
        FactorKind.DayHe => "日辰と合する",
        FactorKind.DayChong => "日辰に冲される",
        FactorKind.DayBing => "日辰と同じ支（日併）",
        FactorKind.DayMu => "日辰が自身の墓にあたる",
        FactorKind.Moving => "自身が動爻",
        FactorKind.MovingSheng => $"{PosLabel(factor.SourcePos ?? 0)}の動爻に生じられる",
        FactorKind.MovingKe => $"{PosLabel(factor.SourcePos ?? 0)}の動爻に剋される",
        FactorKind.Change =>
            "変爻との関係" + (factor.Change is { } c ? "：" + ChangeRelationLabel(c) : ""),
        FactorKind.XunKong => "旬空",
        FactorKind.ChongKong => "旬空に日辰の冲（冲空）",
        FactorKind.TianShi => "旬空に日月の併（填実）",
        _ => "旺衰の要因",
    };

    /// <summary>
    /// Text on the item wins whenever it is non-blank. A null, empty or whitespace text falls back
    /// to a canned sentence chosen by Code, and unknown codes get a generic heading.
    /// </summary>
    public static string SelectionRationale(RationaleItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Text))
        {
            return item.Text;
        }
        return item.Code switch
        {
            "PURPOSE" => "占的に応じて用神を選びます",
            "YONG_SHI" => "世爻を用神とします",
            "YONG_RELATIVE" => "占的の標準表に従って六親を用神とします",
            "GENDER_MALE" => "男性の占のため妻財を用神とします",
            "GENDER_FEMALE" => "女性の占のため官鬼を用神とします",
            "GENDER_UNKNOWN_FALLBACK_SHI" => "性別が未指定のため世爻を用神とします",
            "YONG_MULTI_S6_ORDER" => "用神が複数現れるため、動爻・空破の有無・世応・生扶の順に並べます",
            "YONG_HIDDEN_FUSHEN" => "用神が卦に現れないため伏神を用います",
            "YONG_ABSENT" => "用神が卦にも伏神にも見つかりません",
            _ => "用神の選定根拠",
        };
    }

    public static string TimingKindLabel(TimingKind kind, TimingUnit unit)
    {
        // Day gives the day suffix, and every other unit gives the month suffix.
        string unitLabel = unit == TimingUnit.Day ? "日" : "月";
        // ChuXun and ChuYue ignore the unit. For example, Chong with Day gives "冲日".
        return kind switch
        {
            TimingKind.Zhi => "値" + unitLabel,
            TimingKind.Chong => "冲" + unitLabel,
            TimingKind.He => "合" + unitLabel,
            TimingKind.Tian => "填実" + unitLabel,
            TimingKind.Mu => "入墓" + unitLabel,
            TimingKind.Sheng => "生" + unitLabel,
            TimingKind.Wang => "旺" + unitLabel,
            TimingKind.KaiMu => "墓庫開" + unitLabel,
            TimingKind.KaiHe => "冲開" + unitLabel,
            TimingKind.ChuXun => "出旬",
            TimingKind.ChuYue => "出月",
            _ => "候補",
        };
    }

    /// <summary>
    /// A fixed not-found sentence is returned both when FindTiming yields null and when the found
    /// entry's Text is null.
    /// </summary>
    public static string TimingBasis(string ruleId, BramerelTextRepository text) =>
        text.FindTiming(ruleId)?.Text ?? "応期の根拠文が見つかりませんでした。";

    public static string BoolMark(bool value) => value ? "あり" : "なし";

    /// <summary>
    /// Each setting is shown as one of two choices. Any value other than the one tested shows the
    /// second wording; for example, every level setting except Five shows "3段".
    /// </summary>
    public static string ProfileSummary(Rulesets.RulesetProfile profile) =>
        $"{profile.DisplayName}（日界：{DayBoundaryLabel(profile.DayBoundary)}／旺衰表示：{(profile.WangShuaiLevels == Rulesets.WangShuaiLevels.Five ? "5段" : "3段")}／変爻の六親：{(profile.ChangedLinePalace == Rulesets.ChangedLinePalace.Primary ? "本卦の宮基準" : "変卦の宮基準")}／卦身：{(profile.Kakushin == Rulesets.KakushinMode.Show ? "表示" : "非表示")}／進退神：{(profile.JinshinPairs == Rulesets.JinshinPairs.S1Eight ? "8組" : "7組")}）";
}
