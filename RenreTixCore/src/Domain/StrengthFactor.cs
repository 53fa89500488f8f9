namespace RenreTix.Core.Domain;

/// <summary>
/// 单条旺衰因子。
/// 记录来源类型、来源位置与作用对象的关系变化。
/// </summary>
public sealed record StrengthFactor(
    FactorKind Kind,          //  来源类型
    FactorSource Source,      // 力量来源
    int? SourcePos = null,    // 来源爻位，可为 null
    ChangeRelation? Change = null); // 关系变化，可为 null
