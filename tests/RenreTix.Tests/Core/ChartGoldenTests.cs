using FortuneKit.Domain;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;

namespace RenreTix.Tests.Core;

/// <summary>The golden cases of VerificationCli, built through BramerelEngine with the shipped solar-term CSV.</summary>
public class ChartGoldenTests
{
    private static readonly BramerelEngine Engine =
        new(Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"));

    private const string Pair = "朱雀兄弟戊子水,青龍官鬼戊戌土,玄武父母戊申金,白虎兄弟己亥水,螣蛇官鬼己丑土,勾陳子孫己卯木";
    private const string Qian = "螣蛇父母壬戌土,勾陳兄弟壬申金,朱雀官鬼壬午火,青龍父母甲辰土,玄武妻財甲寅木,白虎子孫甲子水";

    public static TheoryData<string, string, string, string, int, string, string, string, string> Goldens => new()
    {
        { "G1a", "2024-02-04 20:00", "789876", "甲辰 丙寅 戊戌 壬戌/辰巳", 63, "坎三世 3/6", Pair, "3・6", "42" },
        { "G1b", "2024-02-04 12:00", "789876", "癸卯 乙丑 戊戌 戊午/辰巳", 63, "坎三世 3/6", Pair, "3・6", "42" },
        { "G2", "2023-11-12 14:00", "889787", "癸卯 癸亥 甲戌 辛未/申酉", 56, "離一世 1/4",
            "玄武兄弟己巳火,白虎子孫己未土,螣蛇妻財己酉金,勾陳妻財丙申金,朱雀兄弟丙午火,青龍子孫丙辰土", "3", "35" },
        { "G5a", "2025-06-10 23:30", "777777", "乙巳 壬午 辛亥 戊子/寅卯", 1, "乾本宮 6/3", Qian, "", "なし" },
        { "G5b", "2025-06-10 22:30", "777777", "乙巳 壬午 庚戌 丁亥/寅卯", 1, "乾本宮 6/3", Qian, "", "なし" },
    };

    private static BramerelChart Build(string moment, string cast, RulesetProfile profile, Purpose purpose = Purpose.Fortune)
    {
        var at = DateTime.Parse(moment);
        var lines = cast.Select(c => (LineValue)(c - '0')).ToArray();
        return Engine.CastAndBuild(new CastRequest(CastMethod.Manual, ManualLines: lines, CastAt: new DateTimeOffset(at, TimeSpan.FromHours(9))),
            at, purpose, Gender.Unknown, profile);
    }

    [Theory]
    [MemberData(nameof(Goldens))]
    public void GoldenChart(string id, string moment, string cast, string pillarsKong, int no, string palaceShiYing, string topDown, string moving, string changedNo)
    {
        var chart = Build(moment, cast, RulesetProfilePresets.SeishuZosan, id == "G2" ? Purpose.LostItem : Purpose.Fortune);
        var h = chart.Header;
        var hex = chart.PrimaryHexagram;

        Assert.Equal(pillarsKong, $"{h.Year} {h.Month} {h.Day} {h.Hour}/{string.Concat(h.XunKong.Select(b => b.Kanji()))}");
        Assert.Equal(no, hex.No);
        Assert.Equal(palaceShiYing, $"{hex.Palace.Kanji()}{hex.Generation.Kanji()} {chart.Shi.Pos}/{chart.Ying.Pos}");
        Assert.Equal(topDown, string.Join(",", chart.Primary.OrderByDescending(l => l.Pos)
            .Select(l => $"{l.Beast.Kanji()}{l.Relative.Kanji()}{l.GanZhi}{l.Element.Kanji()}")));
        Assert.Equal(moving, string.Join("・", chart.Primary.Where(l => l.IsMoving).Select(l => l.Pos)));
        Assert.Equal(changedNo, chart.Changed?.Hexagram.No.ToString() ?? "なし");
    }

    [Fact]
    public void DayBoundaryAt2330FollowsPreset()
    {
        Assert.Equal("辛亥", Build("2025-06-10 23:30", "777777", RulesetProfilePresets.SeishuZosan).Header.Day.ToString());
        Assert.Equal("庚戌", Build("2025-06-10 23:30", "777777", RulesetProfilePresets.MidnightVariant).Header.Day.ToString());
    }

    [Fact]
    public void CoinCastRepeatsFromSeed()
    {
        var first = Engine.Cast(new CastRequest(CastMethod.Coin, Seed: 12345));
        var again = Engine.Cast(new CastRequest(CastMethod.Coin, Seed: 12345));
        Assert.Equal(first.Lines, again.Lines);
        Assert.NotEqual(first.Lines, Engine.Cast(new CastRequest(CastMethod.Coin, Seed: 12346)).Lines);
    }
}
