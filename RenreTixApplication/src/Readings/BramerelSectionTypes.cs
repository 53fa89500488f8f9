/*
 * Immutable data rows for a reading report. BramerelYongShenSection groups BramerelYongRefRow lists by
 * role and adds rationale strings, while the strength, movement and shape records stand alone as
 * table rows. Every property is required and init-only, so each one must be set in an object
 * initializer and cannot change afterward.
 */
using System.Collections.Generic;

namespace RenreTix.Application.Readings;

/// <summary>用神、原神、忌神、仇神的一段参考行。</summary>
public sealed record BramerelYongRefRow
{
    public required string RoleLabel { get; init; }
    public required string Relative { get; init; }
    public required string PosLabel { get; init; }
    /// <summary>
    /// IsHidden and IsMoving are required bools, so a caller must set false explicitly instead of
    /// relying on the default.
    /// </summary>
    public required bool IsHidden { get; init; }
    public required string GanZhi { get; init; }
    public required string BranchElement { get; init; }
    public required string Level3Label { get; init; }
    public required string Level5Label { get; init; }
    public required bool IsMoving { get; init; }
}

/// <summary>用神 / 原神 / 忌神 / 仇神 总段落（含选取理由与附注）。</summary>
public sealed record BramerelYongShenSection
{
    public required string PurposeLabel { get; init; }
    public required string YongRelative { get; init; }
    public required bool UsesShi { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two sections whose lists have equal
    /// contents but are distinct instances are unequal.
    /// </summary>
    public required IReadOnlyList<BramerelYongRefRow> Yong { get; init; }
    public required IReadOnlyList<BramerelYongRefRow> Yuan { get; init; }
    public required IReadOnlyList<BramerelYongRefRow> Ji { get; init; }
    public required IReadOnlyList<BramerelYongRefRow> Chou { get; init; }
    public required IReadOnlyList<string> SelectionRationale { get; init; }
    public required string AuxNote { get; init; }
}

/// <summary>旺衰表行。</summary>
public sealed record BramerelStrengthRow
{
    public required string RoleLabel { get; init; }
    public required string SubjectLabel { get; init; }
    public required string Level3Label { get; init; }
    public required string Level5Label { get; init; }
    public required IReadOnlyList<string> FactorLabels { get; init; }
    public required IReadOnlyList<string> Flags { get; init; }
}

/// <summary>日月動爻衝合表行。</summary>
public sealed record BramerelMovementRow
{
    public required string PosLabel { get; init; }
    public required string FromText { get; init; }
    public required string ToText { get; init; }
    /// <summary>
    /// RelationLabels and MeaningTexts are independent lists; nothing here requires them to have
    /// the same length.
    /// </summary>
    public required IReadOnlyList<string> RelationLabels { get; init; }
    public required IReadOnlyList<string> MeaningTexts { get; init; }
}

/// <summary>卦象项目（名称 + 文案）。</summary>
public sealed record BramerelShapeItem(string Name, string Text);
