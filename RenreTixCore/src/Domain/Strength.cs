using System.Collections.Generic;

namespace RenreTix.Core.Domain;

/// <summary>
/// 单条爻的旺衰诠释。
/// </summary>
/// <param name="Pos">1~6，自初爻至上爻；</param>
/// <param name="Branch">地支；</param>
/// <param name="Element">五行；</param>
/// <param name="Level5">旺衰五级；</param>
/// <param name="Level3">旺衰三级；</param>
/// <param name="Factors">因子构成；</param>
/// <param name="IsMoving">是否发动；</param>
/// <param name="IsYueBreak">月破；</param>
/// <param name="IsDayBreak">日破；</param>
/// <param name="IsAnDong">暗动；</param>
/// <param name="IsRiChong">日冲；</param>
/// <param name="IsYueBing">月病；</param>
/// <param name="IsRiBing">日病；</param>
/// <param name="Kong">空亡信息；</param>
public sealed record Strength(
    int Pos,                   // 1~6 初上爻为序
    Branch Branch,             // 地支
    Element Element,           // 五行
    WangShuai5 Level5,         // 旺衰五级
    WangShuai3 Level3,         // 旺衰三级
    IReadOnlyList<StrengthFactor> Factors,  // 因子构成
    bool IsMoving,             // 是否发动
    bool IsYueBreak,           // 月破
    bool IsDayBreak,           // 日破
    bool IsAnDong,             // 暗动
    bool IsRiChong,            // 日冲
    bool IsYueBing,            // 月病
    bool IsRiBing,             // 日病
    KongInfo Kong              // 空亡
);
