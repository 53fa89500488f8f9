/*
 * Holds one finished chart as an immutable record; Shi and Ying are recomputed from the primary
 * lines on every read.
 */
using System.Collections.Generic;
using System.Linq;
using FortuneKit.Domain;
using RenreTix.Rulesets;

namespace RenreTix.Core.Domain;

/// <summary>起卦から確定された盤。</summary>
public sealed record BramerelChart(
    CastSignature CastSignature,
    CalendarHeader Header,
    RulesetProfile Profile,
    string RulesetId,               // その盤に適用された id（証跡）
    Purpose Purpose,
    Gender Gender,
    Hexagram PrimaryHexagram,
    IReadOnlyList<Line> Primary,
    ChangedHexagram Changed,
    GuaShape Shape,
    YongShenSet YongShen,
    IReadOnlyList<Strength> Strengths,
    IReadOnlyList<TimingCandidate> TimingCandidates,
    Branch? Kakushin)
{
    /// <summary>
    /// Single throws unless exactly one primary line has IsShi set.
    /// </summary>
    public Line Shi => Primary.Single(l => l.IsShi);
    /// <summary>
    /// Likewise requires exactly one IsYing line.
    /// </summary>
    public Line Ying => Primary.Single(l => l.IsYing);
}
