/*
 * Builds one dependency-injection container per instance. Its file-backed stores, licence token
 * path and SQLite database all point into a fresh temporary folder, so each test that creates one
 * starts empty, and Dispose removes everything. Handlers write into Output, and the helpers find
 * what they wrote by extension and read it back, PDFs through the external pdftotext tool. The
 * constructor also sets the process-wide PremiumReadingLibrary.Enabled flag from the edition,
 * replacing whatever another test class set.
 */
using System.Diagnostics;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Licensing;
using FortuneKit.Presentation.Services;
using Microsoft.Extensions.DependencyInjection;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Licensing;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Services;
using RenreTix.Pdf;
using RenreTix.Presentation.Navigation;
using RenreTix.Text;
using RenreTix.Text.Library;

namespace RenreTix.Tests.Cli;

/// <summary>
/// The container the command-line handlers receive, registered as App.ConfigureServices does, with
/// the platform paths under a temporary folder and without the WPF services (dialogs, main window,
/// SNS card renderer) and the AI and backup services no handler resolves. No licence token is
/// stored, so the handlers run as an install that was never activated.
/// </summary>
public sealed class CliServices : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new uniquely named folder on each call, so two instances
    /// never share files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("renretix-cli-").FullName;
    /// <summary>
    /// Not created here; Written treats a missing Output folder as no files written rather than
    /// throwing.
    /// </summary>
    public string Output => Path.Combine(Folder, "out");
    public ServiceProvider Provider { get; }

    /// <summary>BramerelAppPlatform.DefaultProfile's values.</summary>
    private static readonly PractitionerProfile Branding = new("断易プロ鑑定", "", "", "#1F2A30", "断",
        "本鑑定は伝統技法に基づく参考情報であり、医療・法律・投資等の専門判断の代替ではありません。");

    public CliServices()
    {
        // This static flag stays set for every later reading in the process, including those in
        // ReadingComposerTests, whose static constructor sets it to true.
        PremiumReadingLibrary.Enabled = AppEdition.IsPremium;
        string P(string name) => Path.Combine(Folder, name);
        var services = new ServiceCollection();
        services.AddSingleton<ILicenseService, LicenseService>();
        // The manager holds the program's embedded public key, so only tokens signed with its
        // matching private key could activate it.
        services.AddSingleton<ILicenseManager>(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseService>(), BramerelLicensing.PublicKeyPem, P("license-token.txt")));
        services.AddTransient<GetLicenseStatusUseCase>();
        services.AddSingleton(_ => BramerelMasters.Default);
        services.AddSingleton<IBramerelEngine>(sp => new BramerelEngine(
            Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"),
            sp.GetRequiredService<BramerelMasters>()));
        services.AddSingleton<BramerelTextRepository>();
        services.AddSingleton<BramerelReadingComposer>(sp => new BramerelReadingComposer(
            sp.GetRequiredService<IBramerelEngine>(), sp.GetRequiredService<BramerelTextRepository>(), sp.GetRequiredService<BramerelMasters>()));
        services.AddSingleton<IBramerelCompatibilityComposer>(sp => new BramerelCompatibilityComposer(
            sp.GetRequiredService<IBramerelEngine>(), sp.GetRequiredService<BramerelTextRepository>()));
        // Each store gets its own file name inside the temporary folder, so no two stores write
        // the same file.
        services.AddSingleton(_ => new RulesetProfileStore(P("user-ruleset.json")));
        services.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(P("cockpit-notes.json")));
        services.AddSingleton<IReadingSnapshotStore>(_ => new JsonReadingSnapshotStore(P("reading-snapshots.json")));
        // The calendar is the engine's own instance, reached by casting the registered engine to
        // BramerelEngine; registering another IBramerelEngine type would make resolving the
        // calendar throw InvalidCastException.
        services.AddSingleton<IBramerelCalendar>(sp => ((BramerelEngine)sp.GetRequiredService<IBramerelEngine>()).Calendar);
        services.AddSingleton<IBramerelCalendarPdfExporter, BramerelCalendarPdfExporter>();
        services.AddSingleton<IBramerelTakujitsuReportPdfExporter, BramerelTakujitsuReportPdfExporter>();
        services.AddSingleton<IBramerelTechoPdfExporter, BramerelTechoPdfExporter>();
        services.AddSingleton<IBramerelDiffReportPdfExporter, BramerelDiffReportPdfExporter>();
        services.AddSingleton<IBramerelRulesetComparisonPdfExporter, BramerelRulesetComparisonPdfExporter>();
        services.AddSingleton<IBramerelFamilyMatrixPdfExporter, BramerelFamilyMatrixPdfExporter>();
        services.AddSingleton<IMailReadingPdfExporter, BramerelMailReadingPdfExporter>();
        services.AddSingleton<ILecturerKitPdfExporter, BramerelLecturerKitPdfExporter>();
        services.AddSingleton<IFollowUpCenterPdfExporter, BramerelFollowUpCenterPdfExporter>();
        services.AddSingleton<IPrepSheetPdfExporter, BramerelPrepSheetPdfExporter>();
        services.AddSingleton<IBramerelMonthlyDeepPdfExporter, BramerelMonthlyDeepPdfExporter>();
        services.AddSingleton<ITextReportExporter, BramerelTextReportExporter>();
        services.AddSingleton<IIcsExporter, BramerelIcsExporter>();
        services.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(P("mail-templates.json")));
        services.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(P("practitioner-profile.json"), Branding));
        // The database file lives in the temporary folder too, so Dispose deletes it along with
        // everything else.
        services.AddSingleton(new SqliteDataOptions(P("renretix.db")));
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();
        // Use cases are transient, so each resolution gets a new object working over the shared
        // singleton repositories.
        services.AddTransient<InitializeCustomerStoreUseCase>();
        services.AddTransient<SearchCustomersUseCase>();
        services.AddTransient<CreateCustomerUseCase>();
        services.AddTransient<CreateReadingSessionUseCase>();
        services.AddTransient<ListReadingSessionsUseCase>();
        services.AddTransient<InitializePracticeStoreUseCase>();
        services.AddTransient<CreateAppointmentUseCase>();
        services.AddTransient<ListAppointmentsUseCase>();
        Provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        // The provider is disposed first, so the disposable singletons it built are disposed
        // before the folder holding their files is deleted; the true argument removes everything
        // under it.
        Provider.Dispose();
        Directory.Delete(Folder, true);
    }

    /// <summary>The files written into Output (or a folder under it), by extension.</summary>
    public string[] Written(string extension, string folder = "")
        => Directory.Exists(Path.Combine(Output, folder)) ? Directory.GetFiles(Path.Combine(Output, folder), "*." + extension) : [];

    /// <summary>The single file written there, read back as text (PDFs through pdftotext), without white space.</summary>
    public string SingleText(string extension, string folder = "")
        => new(Text(Assert.Single(Written(extension, folder))).Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Files other than PDFs are read as they are. A PDF is converted by starting pdftotext, which
    /// must be on PATH, with - as the output so the UTF-8 text arrives on standard output.
    /// </summary>
    public static string Text(string path)
    {
        if (!path.EndsWith(".pdf", StringComparison.Ordinal)) return File.ReadAllText(path);
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-enc", "UTF-8", path, "-"]) { RedirectStandardOutput = true })!;
        // Reading standard output to the end before WaitForExit keeps a large output from filling
        // the pipe and blocking both processes.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
