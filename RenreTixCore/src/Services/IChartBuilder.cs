/*
 * Defines the contract that turns a cast, a moment, a purpose, a gender and a ruleset profile into
 * a chart.
 */
using FortuneKit.Domain;
using RenreTix.Core.Domain;
using RenreTix.Rulesets;

namespace RenreTix.Core.Services;

/// <summary>
/// 卦＋時刻＋目的＋性別から盤面を作る。
/// </summary>
public interface IChartBuilder
{
    BramerelChart Build(CastResult cast, DateTime momentJst, Purpose purpose, Gender gender, RulesetProfile profile);
}
