/*
 * Each test gets a fresh seeded store from the constructor, calls one export, then checks the text
 * of the single file it wrote (via _cli.SingleText or _cli.Written). Most tests go through the
 * PremiumOfficeCli entry points. The text and iCalendar tests instead call the exporters directly
 * from the provider. The refusal tests check two things: the call returns false and the output
 * directory was never created. Most extracted PDF text is compared with whitespace removed,
 * because a name entered as "検証 花子" is asserted as 検証花子.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using Microsoft.Extensions.DependencyInjection;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Desktop.Cli;
using RenreTix.Presentation.ViewModels;
using RenreTix.Rulesets;

namespace RenreTix.Tests.Cli;

/// <summary>
/// The office exports on a temporary database: 青木 花子 (two readings, a session and a cockpit note,
/// birthday in ten days), 井上 太郎 (one reading) and two customers both named 佐藤 一郎 (no reading);
/// on 2026/11/2 appointments for 青木 花子, 佐藤 一郎 and a new client, and one on 11/3.
/// </summary>
public sealed class PremiumOfficeCliTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own CliServices, and Dispose
    /// releases it afterwards.
    /// </summary>
    private readonly CliServices _cli = new();
    private readonly string _aoki;
    private readonly string _inoue;

    public PremiumOfficeCliTests()
    {
        var p = _cli.Provider;
        // Birthdays are set relative to today so the test outcome does not depend on the run date.
        // 青木's birthday, ten days out, always falls inside the three-month follow-up window; the
        // 200- and 220-day birthdays always fall outside it.
        var today = DateOnly.FromDateTime(DateTime.Now);
        p.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        // Returns the new customer id. The two 佐藤 一郎 calls discard it, so those customers are
        // reached only by name.
        string Customer(string name, Gender gender, DateOnly birth) => p.GetRequiredService<CreateCustomerUseCase>()
            .ExecuteAsync(new CreateCustomerRequest(name, "", birth, null, gender, "", "")).GetAwaiter().GetResult().CustomerId;
        _aoki = Customer("青木 花子", Gender.Female, today.AddDays(10).AddYears(-40));
        _inoue = Customer("井上 太郎", Gender.Male, today.AddDays(200).AddYears(-35));
        Customer("佐藤 一郎", Gender.Male, today.AddDays(200).AddYears(-50));
        Customer("佐藤 一郎", Gender.Male, today.AddDays(220).AddYears(-45));

        var snapshots = p.GetRequiredService<IReadingSnapshotStore>();
        // A fixed coin seed makes each cast repeatable. daysAgo back-dates the snapshot, so 青木's
        // reading stamped 200 days ago counts as older than the one stamped 100 days ago.
        void Reading(string id, string name, DateTime moment, long seed, int daysAgo) => snapshots.Append(id, ReadingSnapshotFactory.From(
            p.GetRequiredService<BramerelReadingComposer>().Compose(new BramerelReadingRequest(name, id, Gender.Female, "", Purpose.Work, moment,
                RulesetProfilePresets.SeishuZosan, null, new CastRequest(CastMethod.Coin, Seed: seed, CastAt: new DateTimeOffset(moment, TimeSpan.FromHours(9))))),
            DateTimeOffset.Now.AddDays(-daysAgo)));
        Reading(_aoki, "青木 花子", new DateTime(2026, 1, 20, 10, 0, 0), 7, 200);
        Reading(_aoki, "青木 花子", new DateTime(2026, 6, 1, 15, 0, 0), 8, 100);
        Reading(_inoue, "井上 太郎", new DateTime(2026, 3, 3, 9, 0, 0), 9, 150);
        p.GetRequiredService<CreateReadingSessionUseCase>().ExecuteAsync(
            new CreateReadingSessionRequest(_aoki, "SEISHU_ZOSAN", "仕事・転職", "", "", "", "", "")).GetAwaiter().GetResult();
        p.GetRequiredService<ICockpitNoteStore>().Append(_aoki, new CockpitNoteEntry(DateTimeOffset.Now, "仕事", 600, "次回は異動の時期を確かめる。"));

        p.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        // Appointments carry a name, not a customer id. 佐藤 一郎 therefore matches two customers, and
        // 新規 さくら matches none.
        void Appointment(string name, DateTime at) => p.GetRequiredService<CreateAppointmentUseCase>()
            .ExecuteAsync(new CreateAppointmentRequest(name, new DateTimeOffset(at), 5000, "仕事", "予約", "")).GetAwaiter().GetResult();
        Appointment("青木 花子", new DateTime(2026, 11, 2, 10, 0, 0));
        Appointment("佐藤 一郎", new DateTime(2026, 11, 2, 13, 0, 0));
        Appointment("新規 さくら", new DateTime(2026, 11, 2, 15, 30, 0));
        // This 11/3 appointment lies outside both the 11/2 prep sheet and the one-day iCalendar
        // range.
        Appointment("井上 太郎", new DateTime(2026, 11, 3, 11, 0, 0));
    }

    public void Dispose() => _cli.Dispose();

    [Fact]
    public void Ruleset_SetsTheVariantsSideBySide()
    {
        Assert.True(PremiumOfficeCli.ExportRuleset(_cli.Provider, _cli.Output, "検証 花子", null, null, null));

        var text = _cli.SingleText("pdf");
        Assert.Contains("検証花子様", text);
        // Every variant label the builder defines must appear, compared with its spaces stripped.
        Assert.All(BramerelRulesetComparisonBuilder.Variants(), v => Assert.Contains(string.Concat(v.Label.Where(c => !char.IsWhiteSpace(c))), text));
    }

    [Fact]
    public void Family_ListsEveryPairOfTheNewestCustomers()
    {
        Assert.True(PremiumOfficeCli.ExportFamily(_cli.Provider, _cli.Output, null));

        var text = _cli.SingleText("pdf");
        // Four customers give 4×3/2 = 6 pairs. In the expected order, the newest customer (the
        // second 佐藤) pairs first with each of the rest, then the next newest does, and so on.
        Assert.Contains("対象4名（6組）", text);
        var pairs = Regex.Matches(text, "(佐藤一郎|井上太郎|青木花子)＆(佐藤一郎|井上太郎|青木花子)").Select(m => m.Value).ToList();
        Assert.Equal(["佐藤一郎＆佐藤一郎", "佐藤一郎＆井上太郎", "佐藤一郎＆青木花子", "佐藤一郎＆井上太郎", "佐藤一郎＆青木花子", "井上太郎＆青木花子"], pairs);
    }

    [Fact]
    public void MailDraft_HasGreetingBodyNearTheLengthAndClosing()
    {
        Assert.True(PremiumOfficeCli.ExportMailDraft(_cli.Provider, _cli.Output, "1200", "恋愛", "検証 花子", null, null));

        var text = _cli.SingleText("pdf");
        const string greetingEnd = "検証花子様このたびは「恋愛・結婚」のメール鑑定をご依頼いただき、ありがとうございます。立てた卦から読み取れたことをお届けします。";
        const string closing = "ご不明な点がございましたら、このメールにご返信ください。検証花子様の毎日が穏やかでありますように。";
        // The body is the text between the end of the greeting and the start of the closing.
        var body = text[(text.IndexOf(greetingEnd, StringComparison.Ordinal) + greetingEnd.Length)..text.IndexOf(closing, StringComparison.Ordinal)];
        // The reading is recomposed for the category's purpose.
        Assert.StartsWith("【占的別の鑑定】占的：恋愛・結婚", body);
        // The body may differ from the requested 1200 characters by 15%, so any length from 1020
        // to 1380 passes.
        Assert.InRange(body.Length, 1200 * 0.85, 1200 * 1.15);
    }

    [Fact]
    public void LecturerKit_HasTheStudentHalfWithMaskedStepsThenTheInstructorHalf()
    {
        Assert.True(PremiumOfficeCli.ExportLecturerKit(_cli.Provider, _cli.Output, "初級", null, null, null, null));

        var text = _cli.SingleText("pdf");
        // Everything before this heading is the student half; everything from it on is the
        // instructor half.
        var split = text.IndexOf("解答編（講師用）", StringComparison.Ordinal);
        Assert.True(split > text.IndexOf("ワークシート（受講生用）", StringComparison.Ordinal));
        // Step 3 (palace and generation) is masked for beginners: blank for the students, answered for the instructor.
        Assert.Contains("宮の中の位置は二世です。結論＿", text[..split]);
        Assert.DoesNotContain("結論兌宮・二世", text[..split]);
        Assert.Contains("宮の中の位置は二世です。結論兌宮・二世", text[split..]);
    }

    [Fact]
    public void FollowUp_ListsTheCustomersWithAnEventInTheWindow()
    {
        Assert.True(PremiumOfficeCli.ExportFollowUp(_cli.Provider, _cli.Output, null));

        var text = _cli.SingleText("pdf");
        Assert.Contains("今後3か月", text);
        // 青木 qualifies by her birthday ten days ahead.
        Assert.Contains("青木花子様誕生日", text);
        // No reading and no birthday in the window.
        Assert.DoesNotContain("佐藤一郎", text);
    }

    [Fact]
    public void PrepSheet_HasOneBlockPerAppointmentOfTheDay_AndFlagsTheAmbiguousName()
    {
        Assert.True(PremiumOfficeCli.ExportPrepSheet(_cli.Provider, _cli.Output, "2026/11/02"));

        var text = _cli.SingleText("pdf");
        // One heading per 11/2 appointment gives three; the 11/3 appointment adds none.
        Assert.Equal(3, Regex.Matches(text, "鑑定準備シート").Count);
        Assert.Contains("青木花子様鑑定準備シート2026年11月2日10:00", text);
        // Of 青木's two readings, only the newer one (June) is named as the previous cast.
        Assert.Contains("2026年6月1日15時00分の立卦", text);
        Assert.Contains("次回は異動の時期を確かめる。", text);
        Assert.Contains("佐藤一郎様鑑定準備シート2026年11月2日13:00", text);
        Assert.Contains("同姓同名の顧客が複数登録されているため", text);
        Assert.Contains("新規さくら様", text);
        Assert.DoesNotContain("井上太郎", text);
    }

    [Fact]
    public void Monthly_HasTheTwelveMonthsFromTheYearsStart()
    {
        Assert.True(PremiumOfficeCli.ExportMonthly(_cli.Provider, _cli.Output, "2027", "検証 花子", null, null));

        var text = _cli.SingleText("pdf");
        Assert.Contains("2027年1月1日を含む節月から12か月", text);
        // Pairs a 1-based month number with each branch in order, e.g. i = 0 gives "1子月" and i =
        // 11 gives "12亥月".
        Assert.All("子丑寅卯辰巳午未申酉戌亥".Select((branch, i) => $"{i + 1}{branch}月"), month => Assert.Contains(month, text));
    }

    [Fact]
    public void TextIcsAndSns_AreRefusedUntilTheLicenceIsActivated()
    {
        Assert.False(PremiumOfficeCli.ExportText(_cli.Provider, _cli.Output, "rtf", null, null, null, null));
        Assert.False(PremiumOfficeCli.ExportIcs(_cli.Provider, _cli.Output, "2026/11/02", "1"));
        Assert.False(PremiumOfficeCli.ExportSns(_cli.Provider, _cli.Output, null, null, null, null, weekly: false));
        // A refused export must not even create the output folder.
        Assert.False(Directory.Exists(_cli.Output));
    }

    // Text and iCalendar are refused in the trial, so their two tests run the path ExportText and
    // ExportIcs join behind the check, with the handler's defaults.
    [Fact]
    public void Text_TxtWithBomAndRtfHoldTheNarrative()
    {
        // Builds the sample reading with default options; doc feeds both formats below.
        Assert.True(ProToolsCli.TryReading(_cli.Provider, null, null, null, null, ProToolsCli.SampleMoment, out var doc));
        foreach (var format in new[] { TextReportFormat.Txt, TextReportFormat.Rtf })
            _cli.Provider.GetRequiredService<ITextReportExporter>().Export(new TextReportExportRequest(
                doc.Subject!.DisplayName, doc.YongShen.PurposeLabel, doc.Header.ProfileDisplayName,
                ShellViewModel.BuildReadingNarrative(doc, includeDeepDive: true), BramerelTextReportSummary.Build(doc),
                _cli.Output, format, ProToolsCli.Profile(_cli.Provider)));

        var txt = File.ReadAllBytes(Assert.Single(_cli.Written("txt")));
        // The .txt file must begin with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, txt[..3]);
        // Carriage returns are removed so the check holds for either line ending.
        Assert.Contains("【占的別の鑑定】\n占的：自分の運勢", Encoding.UTF8.GetString(txt).Replace("\r", ""));
        var rtf = File.ReadAllText(Assert.Single(_cli.Written("rtf")));
        Assert.StartsWith("{\\rtf1", rtf);
        var decoded = Regex.Replace(rtf, @"\\u(-?\d+)\?", m => ((char)(short)int.Parse(m.Groups[1].Value)).ToString());
        Assert.Contains("【占的別の鑑定】", decoded);
        Assert.Contains("占的：自分の運勢", decoded);
    }

    [Fact]
    public async Task Ics_ParsesBackToTheAppointmentsInRange()
    {
        _cli.Provider.GetRequiredService<IIcsExporter>().Export(new IcsExportRequest(
            await _cli.Provider.GetRequiredService<ListAppointmentsUseCase>().ExecuteAsync(int.MaxValue),
            new DateOnly(2026, 11, 2), 1, _cli.Output));

        // Each lazy match spans one VEVENT block with CRLF line ends. DTSTART is UTC (Z suffix)
        // and is parsed as universal. DateTimeOffset equality compares instants, so it matches the
        // local times created in the constructor.
        var events = Regex.Matches(File.ReadAllText(Assert.Single(_cli.Written("ics"))), "BEGIN:VEVENT\r\n(?:.*\r\n)*?END:VEVENT\r\n")
            .Select(m => (
                Start: DateTimeOffset.ParseExact(Regex.Match(m.Value, "DTSTART:(\\S+)").Groups[1].Value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                Summary: Regex.Match(m.Value, "SUMMARY:(.*)\r\n").Groups[1].Value))
            .ToList();
        Assert.Equal(
            [(new DateTimeOffset(new DateTime(2026, 11, 2, 10, 0, 0)), "青木 花子"), (new DateTimeOffset(new DateTime(2026, 11, 2, 13, 0, 0)), "佐藤 一郎"), (new DateTimeOffset(new DateTime(2026, 11, 2, 15, 30, 0)), "新規 さくら")],
            events.Select(e => (e.Start, e.Summary.Split(" 様")[0])));
    }

    [Fact]
    public void Batch_WritesOneFilePerCustomerAndKind()
    {
        // Three kinds for two customers are expected to give six PDFs.
        Assert.True(PremiumOfficeCli.ExportBatch(_cli.Provider, _cli.Output, "techo,diff,monthly", "2027", _aoki + "," + _inoue));

        var names = _cli.Written("pdf").Select(Path.GetFileName).ToList();
        Assert.Equal(6, names.Count);
        foreach (var name in new[] { "青木 花子", "井上 太郎" })
        {
            Assert.Single(names, n => n!.StartsWith(name + "_断易年間手帳_2027年_"));
            Assert.Single(names, n => n!.StartsWith(name + "_断易リピーター差分_"));
            Assert.Single(names, n => n!.StartsWith("月運深掘り_" + name));
        }
        // 青木 花子 has two readings: the diff sets the older one before the newer.
        var diff = CliServices.Text(_cli.Written("pdf").Single(f => Path.GetFileName(f).StartsWith("青木 花子_断易リピーター差分_")));
        // Whitespace is stripped before matching, because the extracted PDF text may split this
        // phrase.
        Assert.Contains("前回の立卦2026年1月20日10時00分", string.Concat(diff.Where(c => !char.IsWhiteSpace(c))));
        // The CLI provider runs as the trial edition, whose mark appears in the output.
        Assert.Contains("体験版", diff);
    }

    [Fact]
    public void UnusableValues_AreRefusedAndNothingIsWritten()
    {
        // Each call passes a value the export cannot use: a bad count, an impossible date (30
        // February), an unknown level, an unknown SNS option, an unknown batch kind, or an unknown
        // customer.
        var (p, o) = (_cli.Provider, _cli.Output);
        Assert.False(PremiumOfficeCli.ExportFamily(p, o, "7"));
        Assert.False(PremiumOfficeCli.ExportPrepSheet(p, o, "2026/02/30"));
        Assert.False(PremiumOfficeCli.ExportLecturerKit(p, o, "上級", null, null, null, null));
        Assert.False(PremiumOfficeCli.ExportSns(p, o, null, "today-day", "square", "red", weekly: false));
        Assert.False(PremiumOfficeCli.ExportBatch(p, o, "weekly", null, null));
        Assert.False(PremiumOfficeCli.ExportBatch(p, o, null, null, "nobody"));
        Assert.False(Directory.Exists(o));
    }
}
