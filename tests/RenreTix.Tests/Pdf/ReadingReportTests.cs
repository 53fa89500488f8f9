/*
 * Builds every report kind with BramerelPdfRequestFactory from fixed coin casts, exports it
 * through ExportPdfReportUseCase and BramerelPdfReportExporter, and reads the result back with the
 * pdftotext and pdfinfo command-line tools. The engine, text repository and composer are static
 * and shared by all tests, and the static constructor turns the premium library on before any
 * request is built. Each test instance has its own output folder and layout file. Request is the
 * single place that turns a kind string into a request, so both tests depend on its mapping.
 */
using System.Diagnostics;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Pdf;
using RenreTix.Rulesets;
using RenreTix.Text;
using RenreTix.Text.Library;

namespace RenreTix.Tests.Pdf;

/// <summary>Reading reports built by BramerelPdfRequestFactory as the Pdf screen builds them, exported and previewed by BramerelPdfReportExporter.</summary>
public class ReadingReportTests : IDisposable
{
    private static readonly BramerelEngine Engine = new(
        Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"), BramerelMasters.Default);
    private static readonly BramerelTextRepository Text = new();
    private static readonly BramerelReadingComposer Composer = new(Engine, Text, BramerelMasters.Default);
    private static readonly DateTime Moment = new(2026, 10, 19, 14, 30, 0);

    /// <summary>
    /// A static constructor runs before the class is first used, so premium chapters are available
    /// for every Request call.
    /// </summary>
    static ReadingReportTests() => PremiumReadingLibrary.Enabled = true;

    /// <summary>
    /// The folder may never be created, which is why Dispose checks that it exists before deleting
    /// it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "renretix-pdf-" + Guid.NewGuid().ToString("N"));
    private readonly BramerelPdfReportExporter _exporter;

    public ReadingReportTests() => _exporter = new BramerelPdfReportExporter(new JsonReportLayoutStore(Path.Combine(_dir, "report_layout.json")));

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// A fixed seed and cast time at UTC+9 give each kind the same cast on every run.
    /// </summary>
    private static CastRequest Cast(long seed) => new(CastMethod.Coin, Seed: seed, CastAt: new DateTimeOffset(Moment, TimeSpan.FromHours(9)));

    /// <summary>The request the view model's BuildPreviewRequest makes for a kind, and the names the report must show.</summary>
    private ReportExportRequest Request(string kind, bool trial, out string[] names, out string hexagram)
    {
        if (kind == "compatibility")
        {
            var pair = new BramerelCompatibilityComposer(Engine, Text).Compose(new BramerelCompatibilityRequest(
                new BramerelCompatibilityPerson("山田 太郎", "C1", Gender.Male), new BramerelCompatibilityPerson("佐藤 花子", "C2", Gender.Female),
                Moment, RulesetProfilePresets.SeishuZosan, CastRequest: Cast(7)));
            (names, hexagram) = (["山田太郎", "佐藤花子"], pair.Hexagram.PrimaryName);
            return BramerelPdfRequestFactory.FromCompatibility(pair, pair.Subject.SubjectKey, _dir, [], trial);
        }
        var doc = Composer.Compose(new BramerelReadingRequest("検証 花子", "C9", Gender.Female, "転職の時期", Purpose.Work, Moment,
            RulesetProfilePresets.SeishuZosan, null, Cast(12345)));
        (names, hexagram) = (["検証花子"], doc.Hexagram.PrimaryName);
        // Mapping: "complete" also carries the composed fortune, "summary" gives SummaryReport,
        // "cast-detail" gives ChartDetailReport, and any other kind gives StandardReport.
        var request = kind == "complete"
            ? BramerelPdfRequestFactory.FromReadingComplete(doc, doc.Subject.SubjectKey, Text, _dir, [], Composer.ComposeFortune(doc), trial)
            : BramerelPdfRequestFactory.FromReading(doc, doc.Subject.SubjectKey,
                kind == "summary" ? ReportExportKind.SummaryReport : kind == "cast-detail" ? ReportExportKind.ChartDetailReport : ReportExportKind.StandardReport,
                _dir, [], trial);
        // Standard and complete reports get premium rows in this order: the yong cycle, the domain
        // reading per purpose, then the complete guide.
        if (kind is "standard" or "complete")
        {
            var rows = BramerelYongCycle.BuildRows(BramerelYongCycle.Build(doc, BramerelMasters.Default))
                .Concat(BramerelPremiumChapters.BuildDomainReading(doc, Text, p => Composer.BuildChartForPurpose(doc, p)))
                .Concat(BramerelPremiumChapters.BuildCompleteGuide(doc, Text, BramerelMasters.Default)).ToList();
            request = BramerelPdfRequestFactory.WithPremiumChapters(request, rows, "");
        }
        return request;
    }

    private static string PdfText(string path)
    {
        // "-" sends the UTF-8 text to standard output rather than to a file.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-enc", "UTF-8", path, "-"]) { RedirectStandardOutput = true })!;
        // The output is read to its end before WaitForExit, so a full pipe cannot block the child
        // process.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // All whitespace is dropped so that words the PDF layout splits across lines or spaces
        // still match.
        return new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
    }

    [Theory]
    [InlineData("standard", "標準", "標準版")]
    [InlineData("summary", "要約", "要約版")]
    [InlineData("cast-detail", "装卦詳解", "装卦詳解版")]
    [InlineData("compatibility", "相性", "相性鑑定書")]
    [InlineData("complete", "完全", "完全版")]
    public async Task EachKindExportsAPdfWithNameHexagramAndHeading(string kind, string label, string heading)
    {
        var request = Request(kind, trial: false, out var names, out var hexagram);

        var result = await new ExportPdfReportUseCase(_exporter).ExecuteAsync(request);

        // Worked case: for compatibility the file is the two names joined by "_", then
        // "_断易鑑定_相性_", then eight digits, "_", six digits and ".pdf".
        Assert.Matches($"^{string.Join("_", names)}_断易鑑定_{label}_\\d{{8}}_\\d{{6}}\\.pdf$", Path.GetFileName(result.OutputPath));
        // The reported byte count must equal the size of the file on disk.
        Assert.Equal(new FileInfo(result.OutputPath).Length, result.BytesWritten);
        var text = PdfText(result.OutputPath);
        Assert.All(names, n => Assert.Contains(n, text));
        Assert.Contains(hexagram, text);
        Assert.Contains(heading, text);
        // Every chart's six beasts include 螣蛇, which the board and the line table print.
        if (kind == "standard") Assert.Contains("螣蛇", text);
    }

    [Fact]
    public async Task PreviewGivesOnePngPerPage()
    {
        var request = Request("summary", trial: true, out _, out _);

        // Rendering and exporting use the same request, so the page counts of the two can be
        // compared.
        var pages = await _exporter.RenderPagesAsync(request);
        var exported = await _exporter.ExportAsync(request);

        Assert.Equal(PdfPages(exported.OutputPath), pages.Count);
        // Each page must start with the first four bytes of the PNG signature.
        Assert.All(pages, png => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]));
    }

    private static int PdfPages(string path)
    {
        using var process = Process.Start(new ProcessStartInfo("pdfinfo", [path]) { RedirectStandardOutput = true })!;
        // Worked case: for the line "Pages:  3" the text after the prefix is trimmed to "3" and
        // parsed as 3; First throws if pdfinfo prints no such line.
        var line = process.StandardOutput.ReadToEnd().Split('\n').First(l => l.StartsWith("Pages:"));
        process.WaitForExit();
        return int.Parse(line["Pages:".Length..].Trim());
    }
}
