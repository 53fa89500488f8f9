/*
 * Three immutable records carry a reading's display data: one summary record and two row shapes,
 * one for the original lines and one for the changed lines. Every property is required and
 * init-only, so each instance must be filled completely in one object initializer and cannot be
 * changed afterwards.
 */
using System.Collections.Generic;

namespace RenreTix.Application.Readings;

/// <summary>
/// Данейкан: бандл и срезы.
/// </summary>
public sealed record BramerelHexagramSection
{
    required public int PrimaryNo { get; init; }
    required public string PrimaryName { get; init; }
    required public string PrimaryReading { get; init; }

    required public string PalaceName { get; init; }
    required public string GenerationLabel { get; init; }

    required public int ShiPos { get; init; }
    required public int YingPos { get; init; }

    required public bool IsLiuHe { get; init; }
    required public bool IsLiuChong { get; init; }

    required public string ChangedName { get; init; }
    required public string ChangedReading { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two summaries with equal positions held
    /// in different list instances are unequal.
    /// </summary>
    required public IReadOnlyList<int> MovingPositions { get; init; }
    required public string MovingLabel { get; init; }
}

/// <summary>
/// Each row holds both raw bool flags and ready-made text such as MovingMark and FlagsText. Nothing
/// here keeps the two consistent, so whoever builds a row must set both.
/// </summary>
public sealed record BramerelLineRow
{
    required public int Pos { get; init; }
    required public string PosLabel { get; init; }
    required public bool IsYang { get; init; }
    required public string YinYangLabel { get; init; }
    required public bool IsMoving { get; init; }
    required public string MovingMark { get; init; }
    required public string GanZhi { get; init; }
    required public string BranchElement { get; init; }
    required public string Relative { get; init; }
    required public string ShiYingMark { get; init; }
    required public string Beast { get; init; }
    required public string HiddenText { get; init; }
    required public bool IsKong { get; init; }
    required public bool IsYueBreak { get; init; }
    required public bool IsDayBreak { get; init; }
    required public bool IsAnDong { get; init; }

    required public string FlagsText { get; init; }
}

/// <summary>
/// Has fewer flags than BramerelLineRow and puts its relations into a single RelationsText string.
/// </summary>
public sealed record BramerelChangedLineRow
{
    required public int Pos { get; init; }
    required public string PosLabel { get; init; }
    required public string YinYangLabel { get; init; }
    required public bool IsMoving { get; init; }

    required public string GanZhi { get; init; }
    required public string BranchElement { get; init; }
    required public string Relative { get; init; }

    required public string RelationsText { get; init; }
    required public bool IsKong { get; init; }
    required public bool IsYueBreak { get; init; }
}
