/*
 * A rule-set profile: an id and display name plus one choice on each of five axes, the day
 * boundary and the four switches declared in RulesetSwitches.cs. The presets are the standard
 * (23:00 day boundary) and its midnight variant; any other combination is the user-defined profile.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Rulesets;

/// <summary>流派（ルールセット）の設定一式。</summary>
public sealed record RulesetProfile(
    string Id,
    string DisplayName,
    DayBoundaryMode DayBoundary,
    WangShuaiLevels WangShuaiLevels,
    ChangedLinePalace ChangedLinePalace,
    KakushinMode Kakushin,
    JinshinPairs JinshinPairs);

/// <summary>既定の流派と、ユーザー定義流派の生成。</summary>
public static class RulesetProfilePresets
{
    public static RulesetProfile SeishuZosan { get; } = new("SEISHU_ZOSAN", "卜筮正宗＋増刪卜易（標準）",
        DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Three, ChangedLinePalace.Primary, KakushinMode.Off, JinshinPairs.S1Eight);

    /// <summary>標準と同じで、日の切替だけを0時にした変形。</summary>
    public static RulesetProfile MidnightVariant { get; } = SeishuZosan with { Id = "MIDNIGHT_VARIANT", DisplayName = "卜筮正宗＋増刪卜易（日界0時）", DayBoundary = DayBoundaryMode.Midnight };

    public static RulesetProfile UserDefined(DayBoundaryMode dayBoundary, WangShuaiLevels wangShuaiLevels,
        ChangedLinePalace changedLinePalace, KakushinMode kakushin, JinshinPairs jinshinPairs) =>
        new("USER_DEFINED", "ユーザー定義", dayBoundary, wangShuaiLevels, changedLinePalace, kakushin, jinshinPairs);

    /// <summary>既定2流派は id で引く。USER_DEFINED は標準の軸で返す（呼び出し側が保存値で置き換える）。</summary>
    public static RulesetProfile? ById(string id) => id switch
    {
        "SEISHU_ZOSAN" => SeishuZosan,
        "MIDNIGHT_VARIANT" => MidnightVariant,
        "USER_DEFINED" => UserDefined(SeishuZosan.DayBoundary, SeishuZosan.WangShuaiLevels, SeishuZosan.ChangedLinePalace, SeishuZosan.Kakushin, SeishuZosan.JinshinPairs),
        _ => null,
    };
}

/// <summary>盤に適用した流派の証跡 id（流派 id と5軸）。</summary>
public static class BramerelRulesetId
{
    public static string For(RulesetProfile profile) =>
        $"{profile.Id}:{profile.DayBoundary}/{profile.WangShuaiLevels}/{profile.ChangedLinePalace}/{profile.Kakushin}/{profile.JinshinPairs}";
}
