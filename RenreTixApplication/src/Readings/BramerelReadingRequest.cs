/*
 * Carries a consultation request and maps reading state to text keys. YongState and FortuneLevel
 * fold line strength and changes into short state strings. ShiYingOf classifies the element
 * relation between shi and ying, and Shape holds the eight pattern key constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FortuneKit.Domain;
using RenreTix.Core.Domain;
using RenreTix.Rulesets;

namespace RenreTix.Application.Readings;

/// <summary>
/// Cast and CastRequest default to null, so a request can be built without an existing cast.
/// </summary>
public sealed record BramerelReadingRequest(
    string DisplayName,
    string? CustomerId,
    Gender Gender,
    string? Question,
    Purpose Purpose,
    DateTime MomentJst,
    RulesetProfile Profile,
    CastResult? Cast = null,
    CastRequest? CastRequest = null);

/// <summary>
/// 断易の仕様テキストキー。
/// </summary>
internal static class BramerelTextKeys
{
    /// <summary>
    /// These relations are checked before Helpful, so a list holding both HuaKong and HuiTouSheng yields
    /// "huake".
    /// </summary>
    private static readonly ChangeRelation[] Harmful = { ChangeRelation.HuiTouKe, ChangeRelation.TuiShen, ChangeRelation.HuaMu, ChangeRelation.HuaJue, ChangeRelation.HuaKong, ChangeRelation.HuaPo };
    private static readonly ChangeRelation[] Helpful = { ChangeRelation.HuiTouSheng, ChangeRelation.JinShen };

    /// <summary>用神（YONG_STATE）：月破/日破＞空（真空以外）＞化凶＞化吉＞旺相＞休囚。</summary>
    public static string YongState(Strength strength, IReadOnlyList<ChangeRelation>? relations)
    {
        if (strength.IsYueBreak || strength.IsDayBreak) return "po";
        // Xun-kong counts only when neither chong-kong nor tian-shi applies. Breaks are tested
        // first, so a broken empty line still returns "po".
        if (strength.Kong.IsXunKong && !strength.Kong.IsChongKong && !strength.Kong.IsTianShi) return "kong";
        // Null or empty relations skip straight to the level fallback.
        if (relations is { Count: > 0 })
        {
            if (relations.Any(r => Array.Exists(Harmful, h => h == r))) return "huake";
            if (relations.Any(r => Array.Exists(Helpful, h => h == r))) return "huasheng";
        }
        // Only Wang and Xiang count as strong; every other Level5 gives "ruo".
        return strength.Level5 is WangShuai5.Wang or WangShuai5.Xiang ? "wang" : "ruo";
    }

    /// <summary>命用神/対象人物用神の定義（強弱五階を破以外で畳む）。</summary>
    public static string FortuneLevel(WangShuai5 level5, bool broken) => broken ? "po" : level5 switch
    {
        WangShuai5.Wang => "wang",
        WangShuai5.Xiang => "ping",
        _ => "ruo",
    };

    /// <summary>
    /// These keys are the enum member names, so renaming a member changes the text key.
    /// </summary>
    public static string ChangeId(ChangeRelation relation) => relation.ToString();

    public static string ShiYingKey(ShiYingRelation relation) => relation.ToString();

    public static string Level3Key(WangShuai3 level) => level.ToString();

    /// <summary>世応の五行関係（応→世）。</summary>
    public static ShiYingRelation ShiYingOf(Element shi, Element ying)
    {
        // The order matters: BiHe first, then shi generating ying, ying generating shi, and shi
        // overcoming ying. Any pair left over is ying overcoming shi.
        if (shi == ying) return ShiYingRelation.BiHe;
        if (Wuxing.Generates(shi) == ying) return ShiYingRelation.ShiGeneratesYing;
        if (Wuxing.Generates(ying) == shi) return ShiYingRelation.YingGeneratesShi;
        if (Wuxing.Overcomes(shi) == ying) return ShiYingRelation.ShiOvercomesYing;
        return ShiYingRelation.YingOvercomesShi;
    }

    /// <summary>八種の「相」（断易は「象」でなく「相」）。</summary>
    public static class Shape
    {
        public const string LiuHe = "LIU_HE";
        public const string LiuChong = "LIU_CHONG";
        public const string YouHun = "YOU_HUN";
        public const string GuiHun = "GUI_HUN";
        public const string FanYin = "FAN_YIN";
        public const string FuYin = "FU_YIN";
        public const string ChongToHe = "CHONG_TO_HE";
        public const string HeToChong = "HE_TO_CHONG";
    }
}
