using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Services;
using RenreTix.Text;

namespace RenreTix.Tests.Office;

/// <summary>The text of the SNS cards as SnsCardImageExporter takes it for each template (the PNG itself is drawn by WPF).</summary>
public class SnsContentTests
{
    private static readonly BramerelEngine Engine = new(
        Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"), BramerelMasters.Default);
    private static readonly BramerelReadingComposer Composer = new(Engine, new BramerelTextRepository(), BramerelMasters.Default);

    [Fact]
    public void EachTemplateGivesTheDaysText()
    {
        var date = new DateOnly(2024, 2, 4);

        var day = BramerelSnsContentBuilder.BuildTodayDay(date, Engine.Calendar, BramerelMasters.Default);
        var hexagram = BramerelSnsContentBuilder.BuildTodayHexagram(date, Composer);
        var yong = BramerelSnsContentBuilder.BuildTodayYong(date, Composer);

        // 2024-02-04 is a Sunday, the day 戊戌, and the day 立春 begins the 寅 month.
        Assert.Equal("2024年2月4日（日）の日辰", day.Title);
        Assert.Equal("戊戌", day.Headline);
        Assert.Contains(day.Rows, r => r.Key == "節入り" && r.Value.StartsWith("立春入り"));
        Assert.Equal("2024年2月4日の一卦", hexagram.Title);
        Assert.Equal(hexagram.Rows, BramerelSnsContentBuilder.BuildTodayHexagram(date, Composer).Rows);
        // The key-relative card reads the same daily hexagram, one row per purpose.
        Assert.Equal(hexagram.Headline, yong.Headline);
        Assert.Equal(BramerelSnsContentBuilder.YongPurposes.Count, yong.Rows.Count);
        Assert.All(yong.Rows, r => Assert.NotEmpty(r.Value));
    }
}
