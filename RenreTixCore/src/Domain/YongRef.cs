namespace RenreTix.Core.Domain;

/// <summary>
/// 用神之引用。
/// </summary>
/// <param name="Pos">1~6 初上顺序；</param>
/// <param name="IsHidden">是否为「伏」；</param>
/// <param name="Relative">六亲；</param>
/// <param name="Stem">天干；</param>
/// <param name="Branch">地支；</param>
/// <param name="IsMoving">发动否；</param>
/// <param name="Strength">旺衰诠释引用；</param>
public sealed record YongRef(
    int Pos,                   // 1~6 初上爻为序
    bool IsHidden,             // 是否为「伏」
    Relative Relative,         // 六亲；
    Stem Stem,                 // 天干；
    Branch Branch,             // 地支；
    bool IsMoving,             // 发动否
    Strength Strength          // 旺衰诠释引用；
);
