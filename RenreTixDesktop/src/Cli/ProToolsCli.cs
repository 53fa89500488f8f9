/*
 * The pro tools run from the command line: the monthly calendar, the date-selection report, the
 * yearly planner and the repeat-customer diff, each written as a PDF into the folder given after
 * the switch. The raw switch values arrive unparsed from App; a missing value takes its default,
 * and a value that is present but unusable is reported on the error stream with false as the
 * result (exit code 1). A reading is composed the way VerificationCli.PrepareShell has the shell
 * do it: サンプル 花子 (女), the standard rule set, 2026/10/19 14:30 and a coin cast from seed 12345
 * unless told otherwise. Each export prints the written path and returns true. Until the licence
 * is activated, every PDF carries the trial mark (watermark and footer note). The helpers here
 * are shared with PremiumOfficeCli.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Licensing;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Presentation.Models;
using RenreTix.Rulesets;
using Microsoft.Extensions.DependencyInjection;

namespace RenreTix.Desktop.Cli;

/// <summary>プロ向け道具（暦・目的別択日・年間手帳・リピーター差分）の PDF 書き出し。</summary>
internal static class ProToolsCli
{
    /// <summary>PrepareShell と同じ既定（名前・立卦日時・種）。</summary>
    internal const string SampleName = "サンプル 花子";
    internal const long SampleSeed = 12345;
    internal static readonly DateTime SampleMoment = new(2026, 10, 19, 14, 30, 0);

    internal static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);

    /// <summary>今の日本時間（画面の NowJst と同じく、端末のタイムゾーンによらない）。</summary>
    internal static DateTime NowJst => DateTimeOffset.UtcNow.ToOffset(JstOffset).DateTime;

    /// <summary>断易暦（year・month の既定は今月）。</summary>
    public static bool ExportCalendar(IServiceProvider provider, string path, string? year, string? month)
    {
        var now = NowJst;
        if (!TryYear(year, now.Year, out var y) || !TryInt(month, now.Month, "月（--month）", 1, 12, out var m)) return false;
        var content = BramerelCalendarBuilder.Build(y, m, provider.GetRequiredService<IBramerelCalendar>(),
            provider.GetRequiredService<BramerelMasters>());
        var result = provider.GetRequiredService<IBramerelCalendarPdfExporter>().Export(
            new BramerelCalendarPdfRequest(content, Path.GetFullPath(path), Profile(provider), IsTrial: IsTrial(provider)));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>目的別択日レポート（from の既定は立卦の日、days の既定は見通しの 60 日）。</summary>
    public static bool ExportTakujitsu(IServiceProvider provider, string path, string? from, string? days,
        string? name, string? purpose, string? castAt, string? seed)
    {
        if (!TryInt(days, BramerelTakujitsuReportBuilder.HorizonDays, "日数（--days）",
                BramerelTakujitsuReportBuilder.MinDays, BramerelTakujitsuReportBuilder.MaxDays, out var d)) return false;
        if (!TryDate(from, out var fromDate, "開始日（--from）")) return false;
        if (!TryReading(provider, name, purpose, castAt, seed, SampleMoment, out var doc)) return false;
        var start = fromDate ?? DateOnly.FromDateTime(doc.Chart.Header.EffectiveDate.Date);
        var content = BramerelTakujitsuReportBuilder.Build(doc, start, d, provider.GetRequiredService<IBramerelCalendar>(),
            provider.GetRequiredService<BramerelMasters>());
        var result = provider.GetRequiredService<IBramerelTakujitsuReportPdfExporter>().Export(
            new BramerelTakujitsuPdfRequest(content, Path.GetFullPath(path), Profile(provider), IsTrial: IsTrial(provider)));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>年間手帳（year の既定は今年。名前が空なら表題だけのファイル名）。</summary>
    public static bool ExportTecho(IServiceProvider provider, string path, string? year, string? name)
    {
        if (!TryYear(year, NowJst.Year, out var y)) return false;
        return WriteTecho(provider, Path.GetFullPath(path), y, name?.Trim() ?? "", null, IsTrial(provider));
    }

    /// <summary>
    /// リピーター差分。--prior-lines（初爻から上爻への 6 つの数字）があれば --from の日時（既定は今回の立卦日時）の
    /// 前回の卦と比べ、なければ初回のまとめにする。
    /// </summary>
    public static bool ExportDiff(IServiceProvider provider, string path, string? from, string? name,
        string? purpose, string? castAt, string? seed, string? priorLines)
    {
        if (!TryReading(provider, name, purpose, castAt, seed, SampleMoment, out var after)) return false;
        BramerelReadingDocument? before = null;
        if (!string.IsNullOrWhiteSpace(priorLines))
        {
            if (!TryLines(priorLines, out var lines)) return false;
            if (!TryMoment(from, after.Header.MomentJst, "前回の立卦日時（--from）", out var priorMoment)) return false;
            before = Compose(provider, after.Subject!.DisplayName, after.Chart.Purpose, priorMoment,
                new CastRequest(CastMethod.Manual, ManualLines: lines, CastAt: new DateTimeOffset(priorMoment, JstOffset)));
        }
        return WriteDiff(provider, Path.GetFullPath(path), after.Subject!.DisplayName, before, after, null, IsTrial(provider));
    }

    internal static bool WriteTecho(IServiceProvider provider, string directory, int year, string name, string? designThemeId, bool isTrial)
    {
        var content = BramerelTechoBuilder.Build(year, name, provider.GetRequiredService<IBramerelCalendar>(),
            provider.GetRequiredService<BramerelMasters>());
        var result = provider.GetRequiredService<IBramerelTechoPdfExporter>().Export(
            new BramerelTechoPdfRequest(content, directory, Profile(provider), IsTrial: isTrial, DesignThemeId: designThemeId));
        return Written(result.OutputPath, result.Message);
    }

    internal static bool WriteDiff(IServiceProvider provider, string directory, string name,
        BramerelReadingDocument? before, BramerelReadingDocument after, string? designThemeId, bool isTrial)
    {
        var result = provider.GetRequiredService<IBramerelDiffReportPdfExporter>().Export(
            new BramerelDiffPdfRequest(BramerelDiffBuilder.Build(name, before, after), directory, Profile(provider),
                IsTrial: isTrial, DesignThemeId: designThemeId));
        return Written(result.OutputPath, result.Message);
    }

    // ---- 共通 ------------------------------------------------------------------------------

    /// <summary>
    /// Composes the reading PrepareShell would: name (blank gives サンプル 花子), purpose (a label of
    /// PurposeCatalog or an enum name; blank gives the shell's default), cast-at (blank gives
    /// defaultMoment) and a coin cast from seed (blank gives 12345), for a woman, with the standard
    /// rule set.
    /// </summary>
    internal static bool TryReading(IServiceProvider provider, string? name, string? purpose, string? castAt, string? seed,
        DateTime defaultMoment, out BramerelReadingDocument document)
    {
        document = null!;
        var p = default(Purpose);   // the shell's first purpose, 運勢
        if (!string.IsNullOrWhiteSpace(purpose))
        {
            var text = purpose.Trim();
            if (PurposeCatalog.Labels.Contains(text)) p = PurposeCatalog.OfLabel(text);
            else if (Enum.TryParse<Purpose>(text, true, out var parsed) && PurposeCatalog.All.Contains(parsed)) p = parsed;
            else return Fail($"占的（--purpose）を読めません: {text}（{string.Join("／", PurposeCatalog.Labels)}、または Work などの名前）");
        }
        if (!TryMoment(castAt, defaultMoment, "立卦日時（--cast-at）", out var moment)) return false;
        long s = SampleSeed;
        if (!string.IsNullOrWhiteSpace(seed) && !long.TryParse(seed.Trim(), out s)) return Fail("種（--seed）は整数で指定してください: " + seed);

        var display = string.IsNullOrWhiteSpace(name) ? SampleName : name.Trim();
        document = Compose(provider, display, p, moment,
            new CastRequest(CastMethod.Coin, Seed: s, CastAt: new DateTimeOffset(moment, JstOffset)));
        return true;
    }

    private static BramerelReadingDocument Compose(IServiceProvider provider, string name, Purpose purpose, DateTime moment, CastRequest cast)
        => provider.GetRequiredService<BramerelReadingComposer>().Compose(new BramerelReadingRequest(
            name, null, Gender.Female, "", purpose, moment, RulesetProfilePresets.SeishuZosan, null, cast));

    internal static PractitionerProfile Profile(IServiceProvider provider)
        => provider.GetRequiredService<IPractitionerProfileStore>().Load();

    /// <summary>ライセンス未認証（体験版）か。書き出し 1 回につき 1 度だけ読む。</summary>
    internal static bool IsTrial(IServiceProvider provider)
        => !provider.GetRequiredService<GetLicenseStatusUseCase>().Execute().IsActivated;

    /// <summary>書き出し先を 1 行で出して true。書けなかった（パスが空の）ときは理由をエラー出力へ出して false。</summary>
    internal static bool Written(string outputPath, string message)
    {
        if (string.IsNullOrEmpty(outputPath)) return Fail(message);
        Console.WriteLine(outputPath);
        return true;
    }

    internal static bool Fail(string message)
    {
        Console.Error.WriteLine(message);
        return false;
    }

    internal static bool TryYear(string? text, int fallback, out int year)
        => TryInt(text, fallback, "年（--year）", BramerelCalendarBuilder.MinYear, BramerelCalendarBuilder.MaxYear, out year);

    /// <summary>Missing text gives fallback; text that is not an integer in min..max is refused.</summary>
    internal static bool TryInt(string? text, int fallback, string label, int min, int max, out int value)
    {
        value = fallback;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (int.TryParse(text.Trim(), out value) && value >= min && value <= max) return true;
        return Fail($"{label}は {min}〜{max} の整数で指定してください: {text}");
    }

    /// <summary>Missing text gives null; text that is not a date is refused.</summary>
    internal static bool TryDate(string? text, out DateOnly? date, string label)
    {
        date = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (DateOnly.TryParse(text.Trim(), out var d)) { date = d; return true; }
        return Fail($"{label}は yyyy/MM/dd 形式で指定してください: {text}");
    }

    private static bool TryMoment(string? text, DateTime fallback, string label, out DateTime moment)
    {
        moment = fallback;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (DateTime.TryParse(text.Trim(), out moment))
        {
            // Read as the wall time it names, as the shell reads its date and time fields.
            moment = DateTime.SpecifyKind(moment, DateTimeKind.Unspecified);
            return true;
        }
        return Fail($"{label}は yyyy/MM/dd HH:mm 形式で指定してください: {text}");
    }

    /// <summary>The digits 6 to 9, six of them from the first line up; other characters separate them.</summary>
    private static bool TryLines(string text, out IReadOnlyList<LineValue> lines)
    {
        var digits = text.Where(char.IsAsciiDigit).Select(c => c - '0').ToList();
        lines = digits.Select(v => (LineValue)v).ToList();
        if (digits.Any(v => v is < 6 or > 9))
            return Fail("前回の卦（--prior-lines）は 6（老陰）・7（少陽）・8（少陰）・9（老陽）の数字だけを使ってください。");
        if (digits.Count != 6)
            return Fail($"前回の卦（--prior-lines）は初爻から上爻まで6つの数字が必要です（いま {digits.Count} 個）。");
        return true;
    }
}
