using FortuneKit.Domain;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;
using RenreTix.Text;
namespace RenreTix.Tests.Office;
public class ZzScratch
{
    [Fact]
    public void Find()
    {
        var engine = new BramerelEngine(Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"), BramerelMasters.Default);
        var composer = new BramerelReadingComposer(engine, new BramerelTextRepository(), BramerelMasters.Default);
        var today = new DateOnly(2026, 3, 10);
        var lines = new List<string>();
        for (var seed = 1; seed < 12; seed++)
        {
            var m = new DateTime(2026, 1, 20, 10, 0, 0);
            var doc = composer.Compose(new BramerelReadingRequest("A", "C1", Gender.Female, "", Purpose.Work, m, RenreTixfilePresets.SeishuZosan, null, new CastRequest(CastMethod.Coin, Seed: seed, CastAt: new DateTimeOffset(m, TimeSpan.FromHours(9)))));
            foreach (var months in new[] { 1, 2, 3 })
            foreach (var e in BramerelFollowUpDetector.Detect(engine, engine.Calendar, doc, "C1", "A", default, today, months))
                lines.Add($"{seed} m{months} {e.Date} {e.Title} | {e.Detail}");
        }
        File.WriteAllLines("/tmp/zz_followup.txt", lines);
    }
}
