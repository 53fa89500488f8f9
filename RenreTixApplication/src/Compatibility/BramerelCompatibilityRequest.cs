/*
 * Carry a two-person compatibility reading through IBramerelCompatibilityComposer. The positional
 * request record goes in, and the composer returns a BramerelCompatibilityDocument that bundles the
 * cast, chart, reading sections, compatibility facts and per-theme scores. All three types are
 * immutable records, so equality compares them member by member, though their list members compare
 * by reference.
 */
namespace RenreTix.Application.Compatibility;

/// <summary>
/// Question defaults to an empty string and Cast and CastRequest default to null, so callers may
/// pass only the two people, the moment and the profile.
/// </summary>
public sealed record BramerelCompatibilityRequest(BramerelCompatibilityPerson PersonA, BramerelCompatibilityPerson PersonB, DateTime MomentJst, RenreTix.Rulesets.RulesetProfile Profile, string Question = "", RenreTix.Core.Domain.CastResult? Cast = null, RenreTix.Core.Domain.CastRequest? CastRequest = null);

/// <summary>
/// Every member is required, so an object initializer that leaves one out does not compile; Score
/// has no range check here.
/// </summary>
public sealed record BramerelCompatibilityThemeScore
{
    public required string ThemeKey { get; init; }
    public required string ThemeLabel { get; init; }
    public required int Score { get; init; }
    public required string BandLabel { get; init; }
    public required string IntroText { get; init; }
    public required string BandText { get; init; }
    public required IReadOnlyList<string> Adjustments { get; init; }
}

public sealed record BramerelCompatibilityDocument
{
    public required BramerelCompatibilitySubject Subject { get; init; }
    public required RenreTix.Core.Domain.CastResult Cast { get; init; }
    public required RenreTix.Core.Domain.BramerelChart Chart { get; init; }
    public required RenreTix.Application.Readings.BramerelHeaderSection Header { get; init; }
    public required RenreTix.Application.Readings.BramerelHexagramSection Hexagram { get; init; }
    public required IReadOnlyList<RenreTix.Application.Readings.BramerelLineRow> Lines { get; init; }
    public required IReadOnlyList<RenreTix.Application.Readings.BramerelChangedLineRow> ChangedLines { get; init; }
    public required RenreTix.Core.Domain.BramerelCompatibility Facts { get; init; }
    public required string ShiYingLabel { get; init; }
    public required string ShiYingText { get; init; }
    public required string YongText { get; init; }
    public required string BranchText { get; init; }
    public required IReadOnlyList<BramerelCompatibilityThemeScore> Scores { get; init; }
    public required IReadOnlyList<string> Disclaimer { get; init; }
    public required string AiSummary { get; init; }
    public required string SocialTopicSummary { get; init; }
    /// <summary>
    /// DeepDive is the only optional member of the document; when left unset it is an empty array
    /// rather than null.
    /// </summary>
    public IReadOnlyList<RenreTix.Application.Readings.BramerelDeepDiveItem> DeepDive { get; init; } = Array.Empty<RenreTix.Application.Readings.BramerelDeepDiveItem>();
}
