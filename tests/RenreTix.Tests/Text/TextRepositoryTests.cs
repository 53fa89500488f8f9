/*
 * Checks the embedded text masters and the premium libraries in two ways: Validate must accept the
 * shipped data against the core masters, and every text kind must be found under keys taken from
 * one chart cast from fixed manual lines. The key helpers come from BramerelDeepDive through the
 * static import and turn chart facts such as relatives, beasts, branches and shapes into lookup
 * keys. The last test shows that Validate reports a timing rule that has no text, and a glossary
 * entry that holds a banned word.
 */
using System.Reflection;
using FortuneKit.Domain;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;
using RenreTix.Text;
using RenreTix.Text.Library;
using RenreTix.Text.Models;
using static RenreTix.Application.Readings.BramerelDeepDive;

namespace RenreTix.Tests.Text;

/// <summary>The embedded text masters of 005 and the premium libraries, looked up with the keys a built chart yields.</summary>
public class TextRepositoryTests
{
    /// <summary>
    /// Built without a masters argument, unlike the engines in the other test classes.
    /// </summary>
    private static readonly BramerelEngine Engine =
        new(Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"));

    [Fact]
    public void EmbeddedTextsValidateAgainstCoreMasters() =>
        Assert.Empty(new BramerelTextRepository().Validate(BramerelMasters.Default));

    /// <summary>
    /// 天地否 (六合, 乾宮三世, 子孫 hidden) with its third line moving: every kind of text is found under
    /// the keys that this chart gives through the engine and the deep-dive key helpers.
    /// </summary>
    [Fact]
    public void ChartKeysFindEveryKindOfText()
    {
        var at = new DateTime(2024, 2, 4, 20, 0, 0);
        // Each character minus '0' gives the line values 8, 8, 6, 7, 7, 7; the single 6 is the
        // third line and the only moving one.
        var chart = Engine.CastAndBuild(new CastRequest(CastMethod.Manual, ManualLines: [.. "886777".Select(c => (LineValue)(c - '0'))],
            CastAt: new DateTimeOffset(at, TimeSpan.FromHours(9))), at, Purpose.Work, Gender.Male, RulesetProfilePresets.SeishuZosan);
        var text = new BramerelTextRepository();
        var hex = chart.PrimaryHexagram;
        // Single throws unless exactly one line moves, which holds for this cast.
        var (shi, yong, moving) = (chart.Shi, chart.YongShen.Primary!, chart.Primary.Single(l => l.IsMoving));
        var hidden = chart.Primary.First(l => l.Hidden is not null).Hidden;
        var facts = Engine.AnalyzeCompatibility(chart);
        // Positions are 1-based, so Pos - 1 indexes the changed line; only relations that have a
        // change key are kept.
        var relations = chart.Changed.Lines[moving.Pos - 1].Relations.Where(r => ChangeKey(r) is not null).ToList();
        // These preconditions stop the Assert.All checks below from passing trivially on empty
        // collections.
        Assert.Contains("六合卦", ShapeKeys(hex, chart.Shape));
        Assert.NotEmpty(relations);
        Assert.NotEmpty(chart.TimingCandidates);

        Assert.NotNull(text.FindYongState(RelativeKey(yong.Relative), "wang", "work"));
        Assert.NotNull(text.FindBeast(BeastKey(shi.Beast), "世爻"));
        Assert.NotNull(text.FindShape("LIU_HE"));
        // The name found under a relation's string form must equal the key ChangeKey gives for
        // that relation.
        Assert.All(relations, r => Assert.Equal(ChangeKey(r), text.FindChange(r.ToString())?.Name));
        Assert.All(chart.TimingCandidates, c => Assert.NotNull(text.FindTiming(c.RuleId)));
        Assert.NotNull(text.FindRelation("shiying", facts.ElementRelation.ToString()));
        Assert.NotNull(text.FindRelation("yong", facts.YongLevel!.Value.ToString()));
        Assert.NotNull(text.FindFortune("day", "shi", facts.ShiLevel.ToString().ToLowerInvariant()));
        Assert.NotNull(text.FindGlossaryTerm("六合卦"));

        Assert.Contains(hex.Name, HexagramPalaceLibrary.Find(hex.No)!.Title);
        // Every palace holds eight hexagrams.
        Assert.Equal(8, HexagramPalaceLibrary.FindByPalace(hex.Palace.Kanji()).Count());
        Assert.NotNull(BeastRelativeLibrary.Find(BeastKey(shi.Beast), RelativeKey(shi.Relative)));
        Assert.All(relations, r => Assert.NotNull(ChangeRelativeLibrary.Find(ChangeKey(r), RelativeKey(moving.Relative))));
        Assert.All(ShapeKeys(hex, chart.Shape), k => Assert.NotNull(ShapeThemeLibrary.Find(k, ThemeKey5(chart.Purpose))));
        Assert.All(chart.TimingCandidates, c => Assert.NotNull(YingqiRuleLibrary.FindByRule(c.RuleId)));
        Assert.NotNull(YongMultiHiddenLibrary.FindMulti(RelativeKey(yong.Relative)));
        // The state key depends on whether any yong line is moving.
        Assert.NotNull(YongMultiHiddenLibrary.FindMultiState(chart.YongShen.Yong.Any(y => y.IsMoving) ? "動爻を含む" : "すべて静"));
        Assert.NotNull(YongMultiHiddenLibrary.FindHiddenYong(RelativeKey(hidden.Relative)));
        Assert.NotNull(YongMultiHiddenLibrary.FindFly(FlyKey(hidden.FlyRelation)));
        Assert.NotNull(ShiYingThemeLibrary.Find(ShiYingKey(facts.ElementRelation), ShiYingThemeKey(chart.Purpose)));
        Assert.All(CompatThemeKeys, t => Assert.NotNull(CompatibilityShiYingLibrary.Find(ShiYingKey(facts.ElementRelation), t)));
        Assert.NotNull(BranchContextLibrary.Find(BranchKey(chart.Header.DayBranch), "日辰"));
        Assert.NotNull(BranchContextLibrary.Find(BranchKey(chart.Header.MonthBranch), "月建"));
        Assert.NotNull(BranchContextLibrary.Find(BranchKey(yong.Branch), "用神"));
    }

    [Fact]
    public void ValidateRefusesAMissingTimingTextAndABannedWord()
    {
        // Fresh masters rather than Default, so adding a rule with no text cannot affect other
        // tests.
        var masters = new BramerelMasters();
        masters.YingqiRules.Rules.Add(new YingqiRule("YQ99", "YONG_MOVING", "ZHI", "YONG_SELF", "test"));
        Assert.Contains(new BramerelTextRepository().Validate(masters), e => e.Contains("YQ99"));

        var text = new BramerelTextRepository();
        var terms = text.Glossary;
        // The private lazy field is swapped by reflection and must keep this exact name; the
        // public Glossary is read first so the shipped entries are kept.
        var glossary = typeof(BramerelTextRepository).GetField("_glossary", BindingFlags.NonPublic | BindingFlags.Instance)!;
        glossary.SetValue(text, new Lazy<IReadOnlyList<GlossaryEntry>>(() => [.. terms, new GlossaryEntry("試験", "必ず当たる")]));
        // Exactly one error is expected: the shipped entries pass, and the message quotes the
        // offending sentence cut off with "…".
        Assert.Equal(["禁止表現「必ず」を含む文があります: 必ず当たる…"], text.Validate(BramerelMasters.Default));
    }
}
