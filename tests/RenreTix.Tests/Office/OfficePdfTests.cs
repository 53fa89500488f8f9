using System.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.Pdf;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Pdf;
using RenreTix.Rulesets;
using RenreTix.Text;

namespace RenreTix.Tests.Office;

/// <summary>The rule-set comparison and follow-up center PDFs, each from its content builder as the office CLI joins them.</summary>
public class OfficePdfTests : IDisposable
{
    private static readonly BramerelEngine Engine = new(
        Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"), BramerelMasters.Default);
    private static readonly BramerelReadingComposer Composer = new(Engine, new BramerelTextRepository(), BramerelMasters.Default);

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "renretix-office-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Environment.GetEnvironmentVariable("KEEP") is null && Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    private static BramerelReadingDocument Compose(string name, string? customerId, DateTime moment, long seed) =>
        Composer.Compose(new BramerelReadingRequest(name, customerId, Gender.Female, "", Purpose.Work, moment,
            RenreTixfilePresets.SeishuZosan, null, new CastRequest(CastMethod.Coin, Seed: seed, CastAt: new DateTimeOffset(moment, TimeSpan.FromHours(9)))));

    private static string PdfText(string path)
    {
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-enc", "UTF-8", path, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
    }

    [Fact]
    public void RulesetComparisonSetsTheVariantsSideBySide()
    {
        var doc = Compose("検証 花子", null, new DateTime(2026, 10, 19, 14, 30, 0), 12345);
        var content = BramerelRulesetComparisonBuilder.Build(doc, Composer);

        var result = new BramerelRulesetComparisonPdfExporter().Export(new BramerelRulesetPdfRequest(content, _dir));

        Assert.Matches(@"^検証 花子_断易流派比較_\d{8}_\d{6}\.pdf$", Path.GetFileName(result.OutputPath));
        var text = PdfText(result.OutputPath);
        Assert.Contains("検証花子様", text);
        Assert.Contains(doc.Hexagram.PrimaryName, text);
        Assert.Contains("日界＝0時で切替", text);
        Assert.Contains("進退神＝7組（戌丑組を除く）", text);
        // The 23:30 example shows the day pillar that the midnight boundary moves to.
        var moved = Assert.Single(content.LateNightExample[1].Differences, d => d.StartsWith("日柱が"));
        Assert.Contains(moved, text);
    }

    [Fact]
    public void FollowUpCenterListsCustomersWithAnEventInTheWindow()
    {
        var today = new DateOnly(2026, 3, 10);
        var snapshots = new EphemeralReadingSnapshotStore();
        snapshots.Append("C1", ReadingSnapshotFactory.From(Compose("青木 一郎", "C1", new DateTime(2026, 1, 20, 10, 0, 0), 1), DateTimeOffset.Now));
        // C1's last reading changes strength when 清明 begins; C2 has a birthday in the month; C3 has neither.
        (string Id, string Name, DateOnly Birth)[] customers =
            [("C1", "青木 一郎", new DateOnly(1980, 9, 2)), ("C2", "佐藤 花子", new DateOnly(1985, 4, 2)), ("C3", "田中 三郎", new DateOnly(1970, 8, 1))];

        var events = customers.SelectMany(c =>
        {
            var last = snapshots.Load(c.Id).LastOrDefault();
            var doc = last is null ? null : ReadingSnapshotRestorer.ToDocument(last, Composer, c.Name, c.Id, RenreTixfilePresets.SeishuZosan);
            return BramerelFollowUpDetector.Detect(Engine, Engine.Calendar, doc, c.Id, c.Name, c.Birth, today, 1);
        }).ToList();
        var result = new BramerelFollowUpCenterPdfExporter().Export(new FollowUpCenterPdfRequest(events, today, 1, _dir));

        var text = PdfText(result.OutputPath);
        Assert.Contains("青木一郎様", text);
        Assert.Contains("4月5日清明入りで月建が卯月から辰月へ", text);
        Assert.Contains("佐藤花子様", text);
        Assert.Contains("41歳の誕生日", text);
        Assert.DoesNotContain("田中三郎", text);
    }

    [Fact]
    public void DesignThemeIdsResolveAndAnUnknownIdFallsBackToTheDefault()
    {
        Assert.Same(BramerelPremiumDesignThemes.DokaKin, BramerelPremiumDesignThemes.Resolve(BramerelPremiumDesignThemeCatalog.DokaKinId));
        Assert.Same(BramerelPremiumDesignThemes.RokkoSumi, BramerelPremiumDesignThemes.Resolve(BramerelPremiumDesignThemeCatalog.RokkoSumiId));
        Assert.Same(ReportDesignThemes.Sumi, BramerelPremiumDesignThemes.Resolve("sumi"));
        Assert.Same(ReportDesignThemes.Classic, BramerelPremiumDesignThemes.Resolve("no-such-theme"));
    }
}
