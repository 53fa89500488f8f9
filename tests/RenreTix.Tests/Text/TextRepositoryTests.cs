using System.Reflection;
using FortuneKit.Domain;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;
using RenreTix.Text;
using RenreTix.Text.Library;
using RenreTix.Text.Models;

namespace RenreTix.Tests.Text;

/// <summary>The embedded text masters of 005 and the premium libraries, looked up with the keys a built chart yields.</summary>
public class TextRepositoryTests
{
    private static readonly BramerelEngine Engine =
        new(Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"));

    private static readonly Dictionary<ShiYingRelation, string> ShiYingKanji = new()
    {
        [ShiYingRelation.YingGeneratesShi] = "応が世を生ずる", [ShiYingRelation.ShiGeneratesYing] = "世が応を生ずる",
        [ShiYingRelation.ShiOvercomesYing] = "世が応を剋す", [ShiYingRelation.YingOvercomesShi] = "応が世を剋す",
        [ShiYingRelation.BiHe] = "世応比和",
    };

    [Fact]
    public void EmbeddedTextsValidateAgainstCoreMasters() =>
        Assert.Empty(new BramerelTextRepository().Validate(BramerelMasters.Default));

    /// <summary>
    /// 天地否 (六合, 乾宮三世, 子孫 hidden) with its third line moving: every kind of text is found under
    /// the keys this chart gives.
    /// </summary>
    [Fact]
    public void ChartKeysFindEveryKindOfText()
    {
        var at = new DateTime(2024, 2, 4, 20, 0, 0);
        var chart = Engine.CastAndBuild(new CastRequest(CastMethod.Manual, ManualLines: [.. "886777".Select(c => (LineValue)(c - '0'))],
            CastAt: new DateTimeOffset(at, TimeSpan.FromHours(9))), at, Purpose.Work, Gender.Male, RenreTixfilePresets.SeishuZosan);
        var text = new BramerelTextRepository();
        var hex = chart.PrimaryHexagram;
        var (shi, yong, moving) = (chart.Shi, chart.YongShen.Primary!, chart.Primary.Single(l => l.IsMoving));
        var facts = Engine.AnalyzeCompatibility(chart);
        Assert.True(hex.IsLiuHe && chart.Shape.DuFa);

        Assert.NotNull(text.FindYongState(yong.Relative.Kanji(), "wang", "work"));
        Assert.NotNull(text.FindBeast(shi.Beast.Kanji(), "世爻"));
        Assert.NotNull(text.FindShape("LIU_HE"));
        var changes = chart.Changed.Lines[moving.Pos - 1].Relations.Select(r => text.FindChange(r.ToString())).OfType<ChangeEntry>().ToList();
        Assert.NotEmpty(changes);
        Assert.NotEmpty(chart.TimingCandidates);
        Assert.All(chart.TimingCandidates, c => Assert.NotNull(text.FindTiming(c.RuleId)));
        Assert.NotNull(text.FindRelation("shiying", facts.ElementRelation.ToString()));
        Assert.NotNull(text.FindRelation("yong", facts.YongLevel!.Value.ToString()));
        Assert.NotNull(text.FindFortune("day", "shi", facts.ShiLevel.ToString().ToLowerInvariant()));
        Assert.NotNull(text.FindGlossaryTerm("六合卦"));

        Assert.Contains(hex.Name, HexagramPalaceLibrary.Find(hex.No)!.Title);
        Assert.Equal(8, HexagramPalaceLibrary.FindByPalace(hex.Palace.Kanji()).Count());
        Assert.NotNull(BeastRelativeLibrary.Find(shi.Beast.Kanji(), shi.Relative.Kanji()));
        Assert.All(changes, c => Assert.NotNull(ChangeRelativeLibrary.Find(c.Name, moving.Relative.Kanji())));
        Assert.NotNull(ShapeThemeLibrary.Find("六合卦", "仕事・学業"));
        Assert.NotNull(ShapeThemeLibrary.Find("独発", "仕事・学業"));
        Assert.All(chart.TimingCandidates, c => Assert.NotNull(YingqiRuleLibrary.FindByRule(c.RuleId)));
        Assert.NotNull(YongMultiHiddenLibrary.FindMulti(yong.Relative.Kanji()));
        Assert.NotNull(YongMultiHiddenLibrary.FindMultiState(chart.YongShen.Yong.Any(y => y.IsMoving) ? "動爻を含む" : "すべて静"));
        Assert.NotNull(YongMultiHiddenLibrary.FindHiddenYong(chart.Primary.First(l => l.Hidden is not null).Hidden.Relative.Kanji()));
        Assert.NotNull(ShiYingThemeLibrary.Find(ShiYingKanji[facts.ElementRelation], "仕事・転職"));
        Assert.NotNull(CompatibilityShiYingLibrary.Find(ShiYingKanji[facts.ElementRelation], "仕事"));
        Assert.NotNull(BranchContextLibrary.Find(chart.Header.DayBranch.Kanji(), "日辰"));
        Assert.NotNull(BranchContextLibrary.Find(chart.Header.MonthBranch.Kanji(), "月建"));
        Assert.NotNull(BranchContextLibrary.Find(yong.Branch.Kanji(), "用神"));
    }

    [Fact]
    public void ValidateRefusesAMissingTimingTextAndABannedWord()
    {
        var masters = new BramerelMasters();
        masters.YingqiRules.Rules.Add(new YingqiRule("YQ99", "YONG_MOVING", "ZHI", "YONG_SELF", "test"));
        Assert.Contains(new BramerelTextRepository().Validate(masters), e => e.Contains("YQ99"));

        var text = new BramerelTextRepository();
        var terms = text.Glossary;
        var glossary = typeof(BramerelTextRepository).GetField("_glossary", BindingFlags.NonPublic | BindingFlags.Instance)!;
        glossary.SetValue(text, new Lazy<IReadOnlyList<GlossaryEntry>>(() => [.. terms, new GlossaryEntry("試験", "必ず当たる")]));
        Assert.Equal(["禁止表現「必ず」を含む文があります: 必ず当たる…"], text.Validate(BramerelMasters.Default));
    }
}
