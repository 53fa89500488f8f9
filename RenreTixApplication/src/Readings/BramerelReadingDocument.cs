/*
 * Immutable records that package a finished reading. The top-level document gathers the cast, the
 * chart and every section, while the small row and section records hold labels and texts. Every
 * member except DeepDive is required, so an initializer that omits one fails to compile, and
 * changes are made only by copying with with-expressions.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Application.Readings;

public sealed record BramerelBeastRow
{
    public required string PositionLabel { get; init; }
    public required string BeastKanji { get; init; }
    public required string PosLabel { get; init; }
    public required string Text { get; init; }
}

public sealed record BramerelTimingRow
{
    public required string UnitLabel { get; init; }
    public required string DateLabel { get; init; }
    public required string Pillar { get; init; }
    public required string KindLabel { get; init; }
    public required string SourceLabel { get; init; }
    public required string BasisText { get; init; }
    public required DateTime Start { get; init; }
    public required DateTime End { get; init; }
}

public sealed record BramerelPurposeSection
{
    public required string PurposeLabel { get; init; }
    public required string ThemeLabel { get; init; }
    public required string StateLabel { get; init; }
    public required string MainText { get; init; }
    public required string ShiText { get; init; }
}

public sealed record BramerelReadingDocument
{
    /// <summary>
    /// Required yet nullable: the initializer must assign it, but null is accepted, so readers have
    /// to handle a reading with no subject.
    /// </summary>
    public required BramerelReadingSubject? Subject { get; init; }

    public required CastResult Cast { get; init; }
    public required BramerelChart Chart { get; init; }

    public required BramerelHeaderSection Header { get; init; }
    public required BramerelHexagramSection Hexagram { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, not item by item, so two documents with
    /// equal rows in separate list instances are unequal.
    /// </summary>
    public required IReadOnlyList<BramerelLineRow> Lines { get; init; }
    public required IReadOnlyList<BramerelChangedLineRow> ChangedLines { get; init; }
    public required BramerelYongShenSection YongShen { get; init; }
    public required IReadOnlyList<BramerelStrengthRow> Strengths { get; init; }
    public required IReadOnlyList<BramerelMovementRow> Movement { get; init; }
    public required IReadOnlyList<BramerelShapeItem> Shape { get; init; }
    public required IReadOnlyList<BramerelBeastRow> Beasts { get; init; }
    public required IReadOnlyList<BramerelTimingRow> Timing { get; init; }
    public required BramerelPurposeSection Purpose { get; init; }
    public required IReadOnlyList<string> Disclaimer { get; init; }

    public required string AiSummary { get; init; }
    public required string SocialTopicSummary { get; init; }

    /// <summary>
    /// Defaults to an empty array when omitted, so callers can iterate it without a null check.
    /// </summary>
    public IReadOnlyList<BramerelDeepDiveItem> DeepDive { get; init; } = Array.Empty<BramerelDeepDiveItem>();
}

/// <summary>深掘り解説の1項目（節・見出し・本文）。</summary>
public sealed record BramerelDeepDiveItem(string Section, string Title, string Body);
