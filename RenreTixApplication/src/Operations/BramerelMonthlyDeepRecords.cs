namespace RenreTix.Application.Operations;

/// <summary>月次詳伝の日行。</summary>
public sealed record BramerelMonthlyDeepDay(
    DateOnly Date,
    string Weekday,
    string Pillar,
    string ShiEffect,
    string ShiLevel,
    string YongEffect,
    string YongLevel,
    bool HasKong);

/// <summary>月次詳伝の月行。</summary>
public sealed record BramerelMonthlyDeepMonth(
    int Index,
    string MonthLabel,
    string PeriodLabel,
    string ShiLevelLabel,
    bool ShiBroken,
    string ShiText,
    string YongLevelLabel,
    bool YongBroken,
    string YongText,
    IReadOnlyList<BramerelMonthlyDeepDay> Days,
    int WangDays,
    int RuoDays,
    int KongDays);

/// <summary>年間月単位詳伝。</summary>
public sealed record BramerelMonthlyDeepContent(
    int Year,
    string CustomerName,
    string ProfileName,
    string BasisNote,
    string HexagramLine,
    string YongLine,
    string ShiLine,
    IReadOnlyList<BramerelMonthlyDeepMonth> Months);
