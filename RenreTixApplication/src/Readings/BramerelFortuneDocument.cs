/*
 * Records that hold a finished reading report. Every property is required and init-only, so an
 * object initializer must set each one and the values cannot change afterwards.
 * BramerelFortuneDocument is the aggregate: it holds the month and day rows in lists plus one
 * separate day row. Each row keeps its Shi and Yong fields side by side. Sealed records compare by
 * value, field by field.
 */
using System.Collections.Generic;

#nullable enable

namespace RenreTix.Application.Readings
{
    /// <summary>
    /// Один месячный интервал годовой карты: подписи месяца и периода, начало,
    /// а для Shi и Yong — уровень, признак разрушения и текст.
    /// </summary>
    public sealed record BramerelFortuneMonthRow
    {
        public required string MonthLabel { get; init; }
        public required string PeriodLabel { get; init; }
        /// <summary>
        /// Only the start of the interval is stored; the row carries no end moment.
        /// </summary>
        public required System.DateTime Start { get; init; }
        public required string ShiLevelLabel { get; init; }
        public required bool ShiBroken { get; init; }
        public required string ShiText { get; init; }
        public required string YongLevelLabel { get; init; }
        public required bool YongBroken { get; init; }
        public required string YongText { get; init; }
    }

    /// <summary>
    /// Один день: дата, подпись, столп дня, а для Shi и Yong — эффект, уровень,
    /// признак пустоты и текст.
    /// </summary>
    public sealed record BramerelFortuneDayRow
    {
        public required System.DateTime Date { get; init; }
        public required string DateLabel { get; init; }
        public required string Pillar { get; init; }
        public required string ShiEffectLabel { get; init; }
        public required string ShiLevelLabel { get; init; }
        public required bool ShiKong { get; init; }
        public required string ShiText { get; init; }
        public required string YongEffectLabel { get; init; }
        public required string YongLevelLabel { get; init; }
        public required bool YongKong { get; init; }
        public required string YongText { get; init; }
    }

    /// <summary>
    /// Каноническая факт-выписка гадания.
    /// Год даётся как список месячных строк, месяц — как список дневных строк,
    /// день — как одна строка. Усреднённого годового или месячного статуса нет.
    /// </summary>
    public sealed record BramerelFortuneDocument
    {
        public required BramerelReadingSubject Subject { get; init; }
        public required BramerelHeaderSection Header { get; init; }
        public required BramerelHexagramSection Hexagram { get; init; }
        /// <summary>
        /// Record equality compares this list by reference, not by its contents, so two documents
        /// with equal rows held in different list instances are unequal.
        /// </summary>
        public required IReadOnlyList<BramerelFortuneMonthRow> Year { get; init; }
        public required IReadOnlyList<BramerelFortuneDayRow> Month { get; init; }
        /// <summary>
        /// This uses the same row type as the Month entries but is a separate required value, so
        /// nothing here ties it to any row in Month.
        /// </summary>
        public required BramerelFortuneDayRow Day { get; init; }
        public required IReadOnlyList<string> Disclaimer { get; init; }
    }
}
