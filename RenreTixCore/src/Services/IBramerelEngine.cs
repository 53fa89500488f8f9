using RenreTix.Core.Domain;
using RenreTix.Rulesets;
using FortuneKit.Domain;

namespace RenreTix.Core.Services;

/// <summary>入口。施術に必要なものは3つだけ＝時刻・目的・性別。</summary>
public interface IBramerelEngine
{
    /// <summary>卦を出す（投げるか指定）。</summary>
    CastResult Cast(CastRequest request);

    /// <summary>卦・時刻・目的・性別から盤面を作る。</summary>
    BramerelChart Build(CastResult cast, DateTime momentJst, Purpose purpose, Gender gender, RulesetProfile profile);

    /// <summary>卦を出して盤面まで作る。</summary>
    BramerelChart CastAndBuild(CastRequest request, DateTime momentJst, Purpose purpose, Gender gender, RulesetProfile profile);

    /// <summary>盤面から相性を分析する。</summary>
    BramerelCompatibility AnalyzeCompatibility(BramerelChart chart);

    /// <summary>月別の見通し（count ヶ月分）。</summary>
    IReadOnlyList<MonthlyStrength> ForecastMonths(BramerelChart chart, int count = 12);
}
