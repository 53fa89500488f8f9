/*
 * Wires the calendar, strength analyzer and chart builder over one shared set of masters, and
 * sends each cast request to the first provider that accepts its method. Built charts then feed
 * two read-only analyses. The first is a compatibility overlay between the 世 and 応 lines, which
 * turns element relations, branch pairs and strength levels into five scores clamped to 0–100. The
 * second is a monthly forecast that rates each upcoming month's branch against the 世 line and the
 * primary 用神.
 */
namespace RenreTix.Core.Services;

using RenreTix.Core.Domain;
using RenreTix.Core.Services.Casting;
using RenreTix.Rulesets;

/// <summary>Composition root for cast → build. Implements IBramerelEngine.</summary>
public sealed class BramerelEngine : IBramerelEngine
{
    private readonly IBramerelCalendar _calendar;
    private readonly IChartBuilder _builder;
    private readonly IStrengthAnalyzer _analyzer;
    /// <summary>
    /// Order matters, because Cast uses the first provider whose CanHandle accepts the method;
    /// First throws InvalidOperationException when none does.
    /// </summary>
    private readonly ICastProvider[] _providers = [new CoinStyleCastProvider(), new ManualCastProvider()];

    public BramerelEngine(string solarTermCsvPath, BramerelMasters? masters = null)
    {
        var m = masters ?? BramerelMasters.Default;
        _calendar = new BramerelCalendar(solarTermCsvPath, m);
        _analyzer = new StrengthAnalyzer(m.WangShuai);
        // The builder receives the same calendar and analyzer instances that Calendar and
        // ForecastMonths use.
        _builder = new ChartBuilder(_calendar, m, _analyzer, null);
    }

    /// <summary>The engine's calendar (for monthly strength forecasting UI).</summary>
    public IBramerelCalendar Calendar => _calendar;

    public CastResult Cast(CastRequest request) =>
        _providers.First(p => p.CanHandle(request.Method)).Cast(request);

    public BramerelChart Build(CastResult cast, DateTime momentJst, Purpose purpose, FortuneKit.Domain.Gender gender, RulesetProfile profile) =>
        _builder.Build(cast, momentJst, purpose, gender, profile);

    public BramerelChart CastAndBuild(CastRequest request, DateTime momentJst, Purpose purpose, FortuneKit.Domain.Gender gender, RulesetProfile profile) =>
        Build(Cast(request), momentJst, purpose, gender, profile);

    /// <summary>Compatibility (相性・尅応), a 5-level overlay built by the engine,
    /// outside the chart domain.</summary>
    public BramerelCompatibility AnalyzeCompatibility(BramerelChart chart)
    {
        // Maps a three-level strength to a score offset: Wang gives +15, Ping gives +5, and
        // anything else gives −10.
        static int Lv(WangShuai3 t) => t switch { WangShuai3.Wang => 15, WangShuai3.Ping => 5, _ => -10 };
        var shi = chart.Shi;
        var ying = chart.Ying;
        // Pos is 1-based, so Strengths is indexed at Pos − 1.
        var shiS = chart.Strengths[shi.Pos - 1];
        var yingS = chart.Strengths[ying.Pos - 1];

        // The checks run in order. When the elements differ and none of the first three relations
        // holds, the result falls through to YingOvercomesShi.
        var rel = shi.Element == ying.Element
            ? ShiYingRelation.BiHe
            : Wuxing.Generates(shi.Element) == ying.Element ? ShiYingRelation.ShiGeneratesYing
            : Wuxing.Generates(ying.Element) == shi.Element ? ShiYingRelation.YingGeneratesShi
            : Wuxing.Overcomes(shi.Element) == ying.Element ? ShiYingRelation.ShiOvercomesYing
            : ShiYingRelation.YingOvercomesShi;
        var branchHe = Wuxing.He(shi.Branch) == ying.Branch;
        var chong = Wuxing.Chong(shi.Branch) == ying.Branch;
        // Null when the chart has no primary 用神, in which case the 浦数 score adds nothing for it.
        var yongLevel = chart.YongShen.Primary?.Strength.Level3;

        // ① 相性六等 (relation + 本卦 + 継承 - 冲)
        var harmony = 50 + (rel switch { ShiYingRelation.BiHe => 15, ShiYingRelation.ShiGeneratesYing => 10,
            ShiYingRelation.YingGeneratesShi => 20, ShiYingRelation.ShiOvercomesYing => -5, _ => -15 })
            + (branchHe ? 15 : 0) - (chong ? 20 : 0);

        // ② 尅応六等 (応の旺相強下の五行 + 本卦 - 冲 - 動爻数)
        var stability = 50 + (branchHe ? 10 : 0) - (chong ? 25 : 0) - chart.Shape.MovingCount * 5
            + Lv(shiS.Level3) / 2 + Lv(yingS.Level3) / 2;

        // ③ 浦数四等 (体旺率 + 用旺相)
        var growth = 50 + Lv(shiS.Level3) + (yongLevel == null ? 0 : Lv(yongLevel.Value));

        // ④ 生休六等 (応が体を生さば吉)
        var support = 50 + (rel == ShiYingRelation.YingGeneratesShi ? 25 : 0) + Lv(yingS.Level3);

        // ⑤ 宿命四等 (空亡 + 月破 + 本卦に負く)
        var smoothness = 50 - (shi.IsKong ? 15 : 0) - (ying.IsKong ? 10 : 0)
            - (shi.IsYueBreak ? 15 : 0) - (ying.IsYueBreak ? 10 : 0) + (branchHe ? 10 : 0);

        // Each raw score starts at 50 before clamping. For example, 応 generating 世 with a 合 pair
        // and no 冲 gives a 相性 score of 50 + 20 + 15 = 85. In 尅応, the halved levels use integer
        // division, so Wang adds 7 and a weak line subtracts 5.
        return new BramerelCompatibility(shi.Pos, ying.Pos, rel, branchHe, chong,
            shiS.Level3, yingS.Level3, yongLevel,
            Clamp(harmony), Clamp(stability), Clamp(growth), Clamp(support), Clamp(smoothness));
    }

    /// <summary>Monthly strength (月別旺衰) — each of the next <paramref name="count"/>
    /// fortune months, against 体 and 用神.</summary>
    public IReadOnlyList<MonthlyStrength> ForecastMonths(BramerelChart chart, int count = 12)
    {
        var yong = chart.YongShen.Primary;
        var shi = chart.Shi;

        // The first span is the month in force at the chart's moment. Near the end of the
        // solar-term table, fewer than count months are returned.
        return [.. _calendar.Months(chart.Header.Moment, count).Select(m =>
        {
            // The month's branch is checked against each line twice: once for element strength and
            // once for a 冲 with that line's branch.
            var mb = m.Pillar.Branch;
            return new MonthlyStrength(m,
                _analyzer.Level5For(shi.Element, mb),
                Wuxing.Chong(mb) == shi.Branch,
                yong is not null ? _analyzer.Level5For(yong.Strength.Element, mb) : null,
                yong is not null && Wuxing.Chong(mb) == yong.Branch);
        })];
    }

    /// <summary>
    /// All five compatibility scores pass through this, so each always lies between 0 and 100.
    /// </summary>
    internal static int Clamp(int v) => Math.Clamp(v, 0, 100);
}
