/*
 * Builds a sample export request by composing a reading or compatibility document from fixed
 * inputs and passing it to BramerelPdfRequestFactory. BuildSampleRequest sets up one engine, loaded
 * with the solar-term CSV that FindSolarTermCsv locates, along with a text repository and a fixed
 * moment. It then branches on kind. Every call passes the same moment and coin seed, so the inputs
 * to the cast never change between runs.
 */
using RenreTix.Application.Compatibility;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Pdf;
using RenreTix.Rulesets;
using RenreTix.Text;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;

namespace RenreTix.Pdf;

/// <summary>
/// 断易プロ鑑定のPDFサンプル用リクエストを組み立てる。
/// </summary>
internal static class BramerelPdfSamples
{
    /// <summary>
    /// The kind is Unspecified because no zone is attached here; only the cast request gets the
    /// UTC+9 offset, while the reading and compatibility requests receive this bare value.
    /// </summary>
    private static readonly DateTime MomentJst = new(2026, 10, 19, 14, 30, 0, DateTimeKind.Unspecified);
    private const long CoinSeed = 12345;

    public static ReportExportRequest BuildSampleRequest(string kind, string? outputDirectory = null, bool isTrial = false)
    {
        // With no directory given, files go to a RenreTixSamplePdf folder under the system temp
        // path.
        var outputDir = outputDirectory ?? Path.Combine(Path.GetTempPath(), "RenreTixSamplePdf");
        var designOptions = new List<string> { "銅貨金（断易・プレミアム限定）", "六爻墨（断易・プレミアム限定）", "軍配檀（断易・プレミアム限定）", "四九九系（断易・プレミアム限定）" };
        var profile = RulesetProfilePresets.SeishuZosan;
        // FindSolarTermCsv runs before any branch, so a missing CSV throws even for kinds that
        // would not use every result.
        var engine = new BramerelEngine(FindSolarTermCsv());
        var repository = new BramerelTextRepository();
        // The same wall-clock time is paired with UTC+9 here for the CastRequest objects built
        // below.
        var offset = new DateTimeOffset(MomentJst, TimeSpan.FromHours(9));

        // The match ignores case, so "Compatibility" also lands here; this branch returns before
        // any single-person reading is composed.
        if (string.Equals(kind, "compatibility", StringComparison.OrdinalIgnoreCase))
        {
            var leftPerson = new BramerelCompatibilityPerson("サンプル花子", "SAMPLE-A", Gender.Female);
            var rightPerson = new BramerelCompatibilityPerson("サンプル太郎", "SAMPLE-B", Gender.Male);
            var request = new BramerelCompatibilityRequest(leftPerson, rightPerson, MomentJst, profile, "二人の相性",
                null, new CastRequest(CastMethod.Coin, "二人の相性", null, CoinSeed, null, offset));
            var composer = new BramerelCompatibilityComposer(engine, repository);
            var compatibilityDocument = composer.Compose(request);
            // The subject key of the composed document, not the request's "SAMPLE-A" or
            // "SAMPLE-B", names the report.
            return BramerelPdfRequestFactory.FromCompatibility(compatibilityDocument, compatibilityDocument.Subject.SubjectKey, outputDir, designOptions, isTrial, null, null);
        }

        var composerReading = new BramerelReadingComposer(engine, repository);
        var readingRequest = new BramerelReadingRequest("サンプル花子", "SAMPLE-A", Gender.Female, "転職を考えています", Purpose.Work, MomentJst, profile, null, new CastRequest(CastMethod.Coin, "転職を考えています", null, CoinSeed, null, offset));
        var document = composerReading.Compose(readingRequest);
        // The "complete" kind always composes the fortune and hands the repository to the factory
        // as well.
        if (string.Equals(kind, "complete", StringComparison.OrdinalIgnoreCase))
        {
            return BramerelPdfRequestFactory.FromReadingComplete(document, document.Subject.SubjectKey, repository, outputDir, designOptions, composerReading.ComposeFortune(document, null), isTrial, null, null);
        }
        // Any unrecognised kind, including an empty one, falls to StandardReport; for example,
        // "Chart-Detail" lowercases to "chart-detail" and selects ChartDetailReport.
        var reportKind = kind.ToLowerInvariant() switch
        {
            "summary" => ReportExportKind.SummaryReport,
            "chart-detail" => ReportExportKind.ChartDetailReport,
            _ => ReportExportKind.StandardReport,
        };
        // Only ChartDetailReport gets a composed fortune; SummaryReport and StandardReport pass null.
        var fortune = reportKind == ReportExportKind.ChartDetailReport
            ? composerReading.ComposeFortune(document, null)
            : null;
        return BramerelPdfRequestFactory.FromReading(document, document.Subject.SubjectKey, reportKind, outputDir, designOptions, isTrial, null, null, fortune);
    }

    /// <summary>
    /// The executable's own resources/masters folder is tried first; the loop then walks from the
    /// base directory up to the filesystem root, and the first ancestor that holds the file under
    /// platform/fortune-desktop-kit wins.
    /// </summary>
    private static string FindSolarTermCsv()
    {
        var candidate = Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv");
        if (File.Exists(candidate))
        {
            return candidate;
        }

        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "platform", "fortune-desktop-kit", "resources", "masters", "solar_terms_24_jst_1900_2100.csv");
            if (File.Exists(path))
            {
                return path;
            }
        }

        // This is reached only when neither location has the file.
        throw new FileNotFoundException("solar_terms_24_jst_1900_2100.csv が見つかりません。");
    }
}
