using FortuneKit.Domain;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;
using RenreTix.Text;
using RenreTix.Text.Library;
using static RenreTix.Application.Readings.BramerelDeepDive;
namespace RenreTix.Tests.Text;
public class ZzScratchCoverage
{
    [Fact]
    public void Sweep()
    {
        var engine = new BramerelEngine(Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"));
        var text = new BramerelTextRepository();
        var miss = new HashSet<string>();
        int n = 0;
        void Need(object? o, string what) { if (o is null) miss.Add(what); }
        var start = new DateTime(2024, 1, 1, 9, 0, 0);
        for (int seed = 0; seed < 600; seed++)
        foreach (var purpose in Enum.GetValues<Purpose>())
        {
            if (seed % 23 != (int)purpose % 23 && seed > 40) continue;
            var at = start.AddHours(seed * 37);
            var cast = engine.Cast(new CastRequest(CastMethod.Coin, Seed: seed));
            var chart = engine.Build(cast, at, purpose, seed % 2 == 0 ? Gender.Male : Gender.Female, RenreTixfilePresets.SeishuZosan);
            n++;
            var hex = chart.PrimaryHexagram;
            Need(HexagramPalaceLibrary.Find(hex.No), "hex" + hex.No);
            if (HexagramPalaceLibrary.FindByPalace(BramerelGlyphs.Kanji(hex.Palace)).Count() != 8) miss.Add("palace");
            foreach (var l in chart.Primary) Need(BeastRelativeLibrary.Find(BeastKey(l.Beast), RelativeKey(l.Relative)), "beast");
            if (chart.Changed is not null)
                foreach (var l in chart.Primary.Where(l => l.IsMoving))
                    foreach (var r in chart.Changed.Lines[l.Pos - 1].Relations)
                    {
                        var k = ChangeKey(r);
                        if (k is not null) Need(ChangeRelativeLibrary.Find(k, RelativeKey(l.Relative)), "change " + k);
                        Need(text.FindChange(r.ToString()) is null && k is not null ? null : "", "changecsv " + r);
                    }
            foreach (var sk in ShapeKeys(hex, chart.Shape)) Need(ShapeThemeLibrary.Find(sk, ThemeKey5(chart.Purpose)), "shape " + sk);
            foreach (var c in chart.TimingCandidates) { Need(YingqiRuleLibrary.FindByRule(c.RuleId), "yq " + c.RuleId); Need(text.FindTiming(c.RuleId), "yqcsv"); }
            var rel = RenreTix.Application.Readings.BramerelTextKeys.ShiYingOf(chart.Shi.Element, chart.Ying.Element);
            Need(ShiYingThemeLibrary.Find(ShiYingKey(rel), ShiYingThemeKey(chart.Purpose)), "shiying " + ShiYingThemeKey(chart.Purpose));
            foreach (var t in CompatThemeKeys) Need(CompatibilityShiYingLibrary.Find(ShiYingKey(rel), t), "compat");
            foreach (var l in chart.Primary.Where(l => l.Hidden is not null)) { Need(YongMultiHiddenLibrary.FindFly(FlyKey(l.Hidden.FlyRelation)), "fly"); Need(YongMultiHiddenLibrary.FindHiddenYong(RelativeKey(l.Hidden.Relative)), "hid"); }
            Need(YongMultiHiddenLibrary.FindMulti(RelativeKey(chart.YongShen.YongRelative)), "multi");
            foreach (var y in chart.YongShen.Yong.Concat(chart.YongShen.Yuan).Concat(chart.YongShen.Ji)) Need(BranchContextLibrary.Find(BranchKey(y.Branch), "用神"), "branch");
            Need(BranchContextLibrary.Find(BranchKey(chart.Header.DayBranch), "日辰"), "day");
            Need(BranchContextLibrary.Find(BranchKey(chart.Header.MonthBranch), "月建"), "month");
            var items = BuildReading(chart).Count + BuildCompatibility(chart).Count + RelatedEntries(chart).Count;
        }
        Assert.True(miss.Count == 0, n + " charts; missing: " + string.Join(", ", miss));
        Assert.Fail(n + " charts ok");
    }
}
