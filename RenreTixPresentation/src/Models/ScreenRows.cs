namespace RenreTix.Presentation.Models;

/// <summary>
/// 月運の明細行。
/// </summary>
public sealed record FortuneMonthItem(
    string MonthLabel,
    string Period,
    string ShiLevel,
    string YongLevel,
    string Text,
    bool IsCurrent);

/// <summary>
/// 日運の行。
/// </summary>
public sealed record FortuneDayItem(
    string DateLabel,
    string Pillar,
    string ShiEffect,
    string ShiLevel,
    string YongEffect,
    string YongLevel,
    string Text,
    bool IsTarget);

/// <summary>
/// 用語集の 1 行。
/// </summary>
public sealed record GlossaryRow(
    string Term,
    string Meaning);

/// <summary>
/// 合参の 2 人ペア 1 行分。
/// - A-B
/// - B-C
/// - C-A
/// </summary>
public sealed record GroupPairRow(
    string NameA,
    string NameB,
    int Score,
    string Label,
    string RelationText);

/// <summary>
/// 命式/五行/十神の「原本として見る表」行。
/// </summary>
public sealed record MasterRow(
    string Group,
    string Label,
    string Value,
    string Note = "");
