using FortuneKit.Domain;
using Microsoft.Extensions.DependencyInjection;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Desktop.Cli;
using RenreTix.Rulesets;

namespace RenreTix.Tests.Cli;

public sealed class ProToolsCliTests : IDisposable
{
    private readonly CliServices _cli = new();

    public void Dispose() => _cli.Dispose();

    [Fact]
    public void Calendar_ListsTheMonthsDaysAndSolarTerm()
    {
        Assert.True(ProToolsCli.ExportCalendar(_cli.Provider, _cli.Output, "2026", "2"));

        var text = _cli.SingleText("pdf");
        Assert.Contains("2026年2月（28日間）", text);
        Assert.Contains("1日丙午甲辰旬寅卯丑月", text);
        Assert.Contains("28土癸酉甲子旬戌亥寅月", text);
        Assert.Contains("立春入り5時02分（寅月へ）", text);
        // No licence is activated: the trial mark is drawn.
        Assert.Contains("体験版", text);
    }

    [Fact]
    public void Takujitsu_ListsTheCandidateDaysOfTheReading()
    {
        Assert.True(ProToolsCli.ExportTakujitsu(_cli.Provider, _cli.Output, "2026/10/19", "30", "検証 花子", "Work", null, null));

        // The reading PrepareShell's defaults give: a woman, the standard rule set, a coin cast from seed 12345 at 2026/10/19 14:30.
        var moment = new DateTime(2026, 10, 19, 14, 30, 0);
        var doc = _cli.Provider.GetRequiredService<BramerelReadingComposer>().Compose(new BramerelReadingRequest(
            "検証 花子", null, Gender.Female, "", Purpose.Work, moment, RulesetProfilePresets.SeishuZosan, null,
            new CastRequest(CastMethod.Coin, Seed: 12345, CastAt: new DateTimeOffset(moment, TimeSpan.FromHours(9)))));
        var candidates = BramerelTakujitsuReportBuilder.Build(doc, new DateOnly(2026, 10, 19), 30,
            _cli.Provider.GetRequiredService<IBramerelCalendar>()).DayCandidates;
        var text = _cli.SingleText("pdf");
        Assert.Contains("2026年10月19日〜2026年11月17日（30日間）", text);
        Assert.NotEmpty(candidates);
        Assert.All(candidates, c => Assert.Contains(c.DateLabel + c.KindLabel, text));
    }

    [Fact]
    public void Techo_HasTwelveMonths()
    {
        Assert.True(ProToolsCli.ExportTecho(_cli.Provider, _cli.Output, "2027", "検証 花子"));

        var text = _cli.SingleText("pdf");
        Assert.Contains("検証花子様", text);
        Assert.All(Enumerable.Range(1, 12), m => Assert.Contains($"2027年{m}月", text));
    }

    [Fact]
    public void Diff_ShowsBeforeAndAfter_AndTheFirstVisitWithoutAPriorReading()
    {
        Assert.True(ProToolsCli.ExportDiff(_cli.Provider, _cli.Output, "2026/04/01 10:00", "検証 花子", null, null, null, "7 8 9 8 7 6"));
        Assert.True(ProToolsCli.ExportDiff(_cli.Provider, Path.Combine(_cli.Output, "first"), null, "検証 花子", null, null, null, null));

        var text = _cli.SingleText("pdf");
        Assert.Contains("前回の立卦2026年4月1日10時00分水火既済（坎宮・三世）→風雷益今回の立卦2026年10月19日14時30分", text);
        Assert.Matches(@"切り替わった項目[1-9]\d*件", text);
        var first = _cli.SingleText("pdf", "first");
        Assert.Contains("前回の立卦見つかりませんでした今回の立卦2026年10月19日14時30分", first);
    }

    [Fact]
    public void UnusableValues_AreRefusedAndNothingIsWritten()
    {
        var (p, o) = (_cli.Provider, _cli.Output);
        Assert.False(ProToolsCli.ExportCalendar(p, o, "2026", "13"));
        Assert.False(ProToolsCli.ExportTakujitsu(p, o, null, "121", null, null, null, null));
        Assert.False(ProToolsCli.ExportTakujitsu(p, o, "2026/13/40", null, null, null, null, null));
        Assert.False(ProToolsCli.ExportTecho(p, o, "abc", null));
        Assert.False(ProToolsCli.ExportDiff(p, o, null, null, null, null, "12x", null));
        Assert.False(ProToolsCli.ExportDiff(p, o, null, null, "不明な占的", null, null, null));
        Assert.False(ProToolsCli.ExportDiff(p, o, null, null, null, null, null, "7 8 5 8 7 6"));
        Assert.False(Directory.Exists(o));
    }
}
