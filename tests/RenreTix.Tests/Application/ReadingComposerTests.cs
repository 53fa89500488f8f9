/*
 * Checks two composers end to end against the solar-term master file. A manual reading with six
 * fixed line values has its lines, pillars, hexagram names and summary compared with exact
 * expected text. A coin-cast compatibility reading is checked for theme order, score range and
 * non-empty text. Both tests share one static engine and text repository, and the static
 * constructor turns the premium library on before any test runs, so the deep dive has content.
 */
using FortuneKit.Domain;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;
using RenreTix.Text;
using RenreTix.Text.Library;

namespace RenreTix.Tests.Application;

/// <summary>Readings and compatibility readings composed as App wires them: engine, text repository and masters.</summary>
public class ReadingComposerTests
{
    /// <summary>
    /// The master file is read from resources/masters under the test output folder, so it must be
    /// copied there by the build; every test in this class uses this one engine.
    /// </summary>
    private static readonly BramerelEngine Engine = new(
        Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"), BramerelMasters.Default);
    private static readonly BramerelTextRepository Text = new();
    private static readonly BramerelReadingComposer Composer = new(Engine, Text, BramerelMasters.Default);

    // App turns the premium library on for the premium edition, which fills the deep dive.
    static ReadingComposerTests() => PremiumReadingLibrary.Enabled = true;

    /// <summary>
    /// Fixes every request field except the moment, cast and purpose, so each test varies only
    /// those; the name, gender, question and ruleset are the same every time.
    /// </summary>
    private static BramerelReadingDocument Compose(DateTime moment, CastRequest cast, Purpose purpose = Purpose.Fortune) =>
        Composer.Compose(new BramerelReadingRequest("検証 花子", null, Gender.Female, "転職の時期", purpose, moment,
            RulesetProfilePresets.SeishuZosan, null, cast));

    [Fact]
    public void GoldenG1aComposesLinesAndNarrative()
    {
        var moment = new DateTime(2024, 2, 4, 20, 0, 0);
        var lines = new[] { 7, 8, 9, 8, 7, 6 }.Select(v => (LineValue)v).ToArray();
        // A manual cast takes the given values as its lines; the nine-hour offset gives the cast
        // time the same wall-clock value as the reading moment.
        var doc = Compose(moment, new CastRequest(CastMethod.Manual, null, null, null, lines, new DateTimeOffset(moment, TimeSpan.FromHours(9))));

        // Lines are compared from the highest position down; each entry is beast, relative, GanZhi
        // and the last character of BranchElement.
        Assert.Equal("朱雀兄弟戊子水,青龍官鬼戊戌土,玄武父母戊申金,白虎兄弟己亥水,螣蛇官鬼己丑土,勾陳子孫己卯木",
            string.Join(",", doc.Lines.OrderByDescending(l => l.Pos).Select(l => $"{l.Beast}{l.Relative}{l.GanZhi}{l.BranchElement[^1]}")));
        Assert.Equal("甲辰 丙寅 戊戌 壬戌", $"{doc.Header.YearPillar} {doc.Header.MonthPillar} {doc.Header.DayPillar} {doc.Header.HourPillar}");
        Assert.True(doc.Lines[3].IsYueBreak);
        Assert.StartsWith("本卦 水火既済（坎宮・三世）、変卦 風雷益", doc.AiSummary);
        Assert.Equal("水火既済", doc.Hexagram.PrimaryName);
        Assert.Contains(doc.DeepDive, d => (d.Title + d.Body).Contains("水火既済"));
        // The purpose text and the moving-line texts are looked up by keys built from the enum members.
        Assert.NotEmpty(doc.Purpose.MainText);
        Assert.Contains(doc.Movement, m => m.MeaningTexts.Count > 0);
    }

    [Fact]
    public void CompatibilityOfTwoPersonsGivesBoundedScoresAndText()
    {
        // Built here without the masters argument, unlike the shared reading composer.
        var composer = new BramerelCompatibilityComposer(Engine, Text);
        var moment = new DateTime(2025, 3, 1, 10, 0, 0);
        var doc = composer.Compose(new BramerelCompatibilityRequest(
            new BramerelCompatibilityPerson("山田 太郎", "C1", Gender.Male),
            new BramerelCompatibilityPerson("佐藤 花子", "C2", Gender.Female),
            moment, RulesetProfilePresets.SeishuZosan,
            CastRequest: new CastRequest(CastMethod.Coin, Seed: 7, CastAt: new DateTimeOffset(moment, TimeSpan.FromHours(9)))));

        // The themes must come in exactly this order with total first, since Assert.Equal compares
        // the two sequences element by element.
        Assert.Equal(["total", "love", "work", "friend", "family"], doc.Scores.Select(s => s.ThemeKey));
        Assert.All(doc.Scores, s =>
        {
            Assert.InRange(s.Score, 0, 100);
            Assert.NotEmpty(s.IntroText);
            Assert.NotEmpty(s.BandText);
        });
        Assert.NotEmpty(doc.ShiYingText);
        // The ShiYingLabel text must appear verbatim somewhere inside the AI summary.
        Assert.Contains(doc.ShiYingLabel, doc.AiSummary);
    }
}
