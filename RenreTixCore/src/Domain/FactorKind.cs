/*
 * Lists the factors that feed a line's strength judgment, and the source each factor comes from.
 */
namespace RenreTix.Core.Domain;

/// <summary>旺衰判定の要因。</summary>
public enum FactorKind
{
    /// <summary>
    /// The month and day groups line up member for member, except that MonthBreak sits where
    /// DayChong does.
    /// </summary>
    MonthSheng,  // 月生
    MonthBi,     // 月比
    MonthKe,     // 月克
    MonthHe,     // 月合
    MonthBreak,  // 月破
    MonthBing,
    MonthMu,     // 月墓
    DaySheng,    // 日生
    DayBi,       // 日比
    DayKe,       // 日克
    DayHe,       // 日合
    DayChong,    // 日沖
    DayBing,
    DayMu,       // 日墓
    Moving,      // 動爻
    MovingSheng, // 動爻の生
    MovingKe,    // 動爻の克
    Change,      // 変化
    XunKong,     // 旬空
    ChongKong,   // 沖空
    TianShi,
}

/// <summary>要因の出どころ。</summary>
public enum FactorSource
{
    Month,
    Day,
    MovingLine,
    ChangedLine,
    Xun,
}
