using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using Microsoft.Extensions.DependencyInjection;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Desktop.Cli;
using RenreTix.Rulesets;

namespace RenreTix.Tests.Cli;

/// <summary>
/// The office exports on a temporary database: 青木 花子 (two readings, a session and a cockpit note,
/// birthday in ten days), 井上 太郎 (one reading) and two customers both named 佐藤 一郎 (no reading);
/// on 2026/11/2 appointments for 青木 花子, 佐藤 一郎 and a new client, and one on 11/3.
/// </summary>
public sealed class PremiumOfficeCliTests : IDisposable
{
    private readonly CliServices _cli = new();
    private readonly string _aoki;
    private readonly string _inoue;

    public PremiumOfficeCliTests()
    {
        var p = _cli.Provider;
        var today = DateOnly.FromDateTime(DateTime.Now);
        p.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        string Customer(string name, Gender gender, DateOnly birth) => p.GetRequiredService<CreateCustomerUseCase>()
            .ExecuteAsync(new CreateCustomerRequest(name, "", birth, null, gender, "", "")).GetAwaiter().GetResult().CustomerId;
        _aoki = Customer("青木 花子", Gender.Female, today.AddDays(10).AddYears(-40));
        _inoue = Customer("井上 太郎", Gender.Male, today.AddDays(200).AddYears(-35));
        Customer("佐藤 一郎", Gender.Male, today.AddDays(200).AddYears(-50));
        Customer("佐藤 一郎", Gender.Male, today.AddDays(220).AddYears(-45));

        var snapshots = p.GetRequiredService<IReadingSnapshotStore>();
        void Reading(string id, string name, DateTime moment, long seed, int daysAgo) => snapshots.Append(id, ReadingSnapshotFactory.From(
            p.GetRequiredService<BramerelReadingComposer>().Compose(new BramerelReadingRequest(name, id, Gender.Female, "", Purpose.Work, moment,
                RenreTixfilePresets.SeishuZosan, null, new CastRequest(CastMethod.Coin, Seed: seed, CastAt: new DateTimeOffset(moment, TimeSpan.FromHours(9))))),
            DateTimeOffset.Now.AddDays(-daysAgo)));
        Reading(_aoki, "青木 花子", new DateTime(2026, 1, 20, 10, 0, 0), 7, 200);
        Reading(_aoki, "青木 花子", new DateTime(2026, 6, 1, 15, 0, 0), 8, 100);
        Reading(_inoue, "井上 太郎", new DateTime(2026, 3, 3, 9, 0, 0), 9, 150);
        p.GetRequiredService<CreateReadingSessionUseCase>().ExecuteAsync(
            new CreateReadingSessionRequest(_aoki, "SEISHU_ZOSAN", "仕事・転職", "", "", "", "", "")).GetAwaiter().GetResult();
        p.GetRequiredService<ICockpitNoteStore>().Append(_aoki, new CockpitNoteEntry(DateTimeOffset.Now, "仕事", 600, "次回は異動の時期を確かめる。"));

        p.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        void Appointment(string name, DateTime at) => p.GetRequiredService<CreateAppointmentUseCase>()
            .ExecuteAsync(new CreateAppointmentRequest(name, new DateTimeOffset(at), 5000, "仕事", "予約", "")).GetAwaiter().GetResult();
        Appointment("青木 花子", new DateTime(2026, 11, 2, 10, 0, 0));
        Appointment("佐藤 一郎", new DateTime(2026, 11, 2, 13, 0, 0));
        Appointment("新規 さくら", new DateTime(2026, 11, 2, 15, 30, 0));
        Appointment("井上 太郎", new DateTime(2026, 11, 3, 11, 0, 0));
    }

    public void Dispose() => _cli.Dispose();

    private void Dump(string name)
    {
        var d = Directory.CreateDirectory("/tmp/clidump").FullName;
        foreach (var f in Directory.GetFiles(_cli.Output)) File.WriteAllText(Path.Combine(d, name + "_" + Path.GetFileName(f) + ".txt"), CliServices.Text(f));
    }

    [Fact] public void Ruleset() { Assert.True(PremiumOfficeCli.ExportRuleset(_cli.Provider, _cli.Output, null, null, null, null)); Dump("ruleset"); }
    [Fact] public void Family() { Assert.True(PremiumOfficeCli.ExportFamily(_cli.Provider, _cli.Output, null)); Dump("family"); }
    [Fact] public void Mail() { Assert.True(PremiumOfficeCli.ExportMailDraft(_cli.Provider, _cli.Output, "1200", "恋愛", "検証 花子", null, null)); Dump("mail"); }
    [Fact] public void Lecturer() { Assert.True(PremiumOfficeCli.ExportLecturerKit(_cli.Provider, _cli.Output, "初級", null, null, null, null)); Dump("lecturer"); }
    [Fact] public void FollowUp() { Assert.True(PremiumOfficeCli.ExportFollowUp(_cli.Provider, _cli.Output, null)); Dump("followup"); }
    [Fact] public void Prep() { Assert.True(PremiumOfficeCli.ExportPrepSheet(_cli.Provider, _cli.Output, "2026/11/02")); Dump("prep"); }
    [Fact] public void Monthly() { Assert.True(PremiumOfficeCli.ExportMonthly(_cli.Provider, _cli.Output, "2027", null, null, null)); Dump("monthly"); }
    [Fact] public void Text() { Assert.True(PremiumOfficeCli.ExportText(_cli.Provider, _cli.Output, null, null, null, null, null)); Assert.True(PremiumOfficeCli.ExportText(_cli.Provider, _cli.Output, "rtf", null, null, null, null)); Dump("text"); }
    [Fact] public void Ics() { Assert.True(PremiumOfficeCli.ExportIcs(_cli.Provider, _cli.Output, "2026/11/02", "1")); Dump("ics"); }
    [Fact] public void Batch() { Assert.True(PremiumOfficeCli.ExportBatch(_cli.Provider, _cli.Output, null, "2027", _aoki + "," + _inoue)); Dump("batch"); }
}
