/*
 * Builds a ShellViewModel from the same concrete services the app registers, all backed by files
 * in a per-test temporary folder. The only doubles are the dialogs, which confirm every prompt and
 * always pick one chosen folder. The LLM host points at a server and model that do not exist, so
 * the AI features take their offline paths. Tests drive the shell only through its properties and
 * commands, and ExecuteManualReading is the shared step for tests that need a chart. Because xUnit
 * creates a fresh instance for each test, the database, JSON stores and license file start empty
 * each time.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Licensing;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Services;
using RenreTix.Pdf;
using RenreTix.Presentation.Models;
using RenreTix.Presentation.Navigation;
using RenreTix.Presentation.ViewModels;
using RenreTix.Text;
using RenreTix.Text.Library;

namespace RenreTix.Tests.Presentation;

/// <summary>The shell built from the services App.ConfigureServices registers, on temporary files; only the two WPF dialogs are doubles.</summary>
public sealed class ShellViewModelTests : IDisposable
{
    /// <summary>
    /// Shared by all tests; the master CSV is expected in the resources folder of the test output.
    /// </summary>
    private static readonly BramerelEngine Engine = new(
        Path.Combine(AppContext.BaseDirectory, "resources", "masters", "solar_terms_24_jst_1900_2100.csv"), BramerelMasters.Default);
    private static readonly BramerelTextRepository Text = new();

    private readonly string _dir = Directory.CreateTempSubdirectory("renretix-shell-").FullName;
    private readonly LlamaServerHost _host;
    private readonly ShellViewModel _shell;

    /// <summary>
    /// One object serves as both the confirmation dialog and the folder picker; it is passed to the
    /// constructor in both roles.
    /// </summary>
    private sealed class Dialogs(string folder) : IConfirmationDialog, ISaveLocationPicker
    {
        public bool Confirm(string title, string message) => true;
        public string? PickFolder(string title, string? initialFolder) => folder;
    }

    /// <summary>
    /// Here the premium library follows the build edition, whereas ReadingReportTests forces it on.
    /// </summary>
    static ShellViewModelTests() => PremiumReadingLibrary.Enabled = AppEdition.IsPremium;

    public ShellViewModelTests()
    {
        string P(string name) => Path.Combine(_dir, name);
        var masters = BramerelMasters.Default;
        var composer = new BramerelReadingComposer(Engine, Text, masters);
        // No license token file is ever written, and the first test expects the shell to start in
        // trial.
        var license = new LicenseManager(new LicenseService(), BramerelLicensing.PublicKeyPem, P("license-token.txt"));
        var connections = new SqliteConnectionFactory(new SqliteDataOptions(P("renretix.db")));
        var customers = new SqliteCustomerRepository(connections);
        var practice = new SqlitePracticeRepository(connections);
        var appState = new JsonAppStateStore(P("app-state.json"));
        var profile = new PractitionerProfile("断易プロ鑑定", "", "", "#1F2A30", "断", "参考情報です。");
        var profiles = new JsonPractitionerProfileStore(P("practitioner-profile.json"), profile);
        var layout = new JsonReportLayoutStore(P("report-layout.json"));
        var pdf = new BramerelPdfReportExporter(layout);
        // The chosen folder is created in advance, so the picker returns a folder that exists.
        var dialogs = new Dialogs(Directory.CreateDirectory(P("chosen")).FullName);
        // Neither path exists, so availability checks fail; the port number is fixed, but nothing
        // connects to it while that is so.
        _host = new LlamaServerHost(new LocalAiSettings(P("no-llama-server"), P("no-model.gguf"), 18089));
        // The arguments are positional, so their order must follow the constructor; the database
        // path matches the one given to the backup service.
        _shell = new ShellViewModel(
            new RunFirstDiagnosticsUseCase(new DiagnosticsService(new SystemEnvironmentProbe("RenreTix"))),
            new GetStartupRouteUseCase(appState, license), appState,
            new CreateManualActivationRequestUseCase(license), new GetLicenseStatusUseCase(license), new ActivateLicenseUseCase(license),
            dialogs,
            new AskAiAssistantUseCase(new LocalAiChatService(_host, unavailableReply: "AIは利用できません。")),
            new CreateBackupUseCase(new EncryptedBackupService(P("renretix.db"), new BackupFormat("BRAMEREL_BACKUP_V1"))),
            profiles, composer, new BramerelCompatibilityComposer(Engine, Text), masters, Text,
            new ExportPdfReportUseCase(pdf), pdf, new DeleteCustomerUseCase(customers), dialogs,
            new PolishReadingTextUseCase(new LlamaServerTextPolisher(_host, "整えてください。", new OfflineTextPolisher("参考情報です。"))),
            new InitializeCustomerStoreUseCase(customers), new SearchCustomersUseCase(customers), new CreateCustomerUseCase(customers),
            new CreateReadingSessionUseCase(customers), new ListReadingSessionsUseCase(customers),
            new InitializePracticeStoreUseCase(practice), new CreateAppointmentUseCase(practice), new ListAppointmentsUseCase(practice),
            new GetRevenueSummaryUseCase(practice), new GetMonthlyRevenueUseCase(practice),
            new RulesetProfileStore(P("user-ruleset.json")),
            new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(_host, new OfflineSocialPostComposer())),
            new ReportStudioViewModel(layout),
            new LiveCockpitViewModel(new JsonCockpitNoteStore(P("cockpit-notes.json"))),
            new JsonReadingSnapshotStore(P("reading-snapshots.json")),
            new MailReadingPackViewModel(new JsonMailTemplateStore(P("mail-templates.json")), new BramerelMailReadingPdfExporter(), profiles, composer),
            new BramerelTextReportExporter(), new BramerelIcsExporter());
    }

    public void Dispose()
    {
        // The host is disposed before the folder is deleted.
        _host.Dispose();
        Directory.Delete(_dir, true);
    }

    private void ExecuteManualReading()
    {
        // Pairs the second cast-method label with six typed line values; the 9 and 6 are the
        // moving values in the usual coin-cast notation.
        _shell.SelectedCastMethodLabel = CastMethodCatalog.Labels[1];
        _shell.ManualLinesText = "7 8 9 7 8 6";
        _shell.ExecuteReadingCommand.Execute(null);
    }

    [Fact]
    public void Unactivated_IsTrialWithRestrictedMenusAndRedirectsPremiumScreens()
    {
        // In trial the shell opens on FirstRun with four navigation items, one rule set and one
        // purpose.
        Assert.True(_shell.IsTrial);
        Assert.Equal(AppScreen.FirstRun, _shell.SelectedScreen);
        Assert.NotEmpty(_shell.DiagnosticsLines);
        Assert.Equal(4, _shell.NavItems.Count);
        Assert.Single(_shell.RuleSets);
        Assert.Single(_shell.PurposeOptions);

        // In trial a request for the cockpit screen is redirected to Chart.
        _shell.SelectedScreen = AppScreen.LiveCockpit;
        Assert.Equal(AppScreen.Chart, _shell.SelectedScreen);

        // A token that does not verify against the embedded key leaves the trial as it was.
        _shell.ActivationKeyInput = "not-a-token";
        // A malformed token must fail to activate and must leave the trial menus unchanged.
        _shell.ActivateLicenseCommand.Execute(null);
        Assert.True(_shell.IsTrial);
        Assert.Contains("認証できませんでした", _shell.StatusMessage);
        Assert.Equal(4, _shell.NavItems.Count);
    }

    [Fact]
    public void ExecutingAManualReading_FillsChartPresenterAndReadingText()
    {
        ExecuteManualReading();

        Assert.Equal(AppScreen.Chart, _shell.SelectedScreen);
        Assert.StartsWith("<svg", _shell.BoardSvg.TrimStart());
        Assert.NotNull(_shell.Presenter);
        Assert.Contains(_shell.Presenter!.Hexagram.PrimaryName, _shell.PreviewText);
        Assert.Equal(_shell.PreviewText, _shell.ReadingEditorText);
    }

    [Fact]
    public void CustomerCreatedOnTheCustomersPath_IsListedAndGetsTheReadingInItsHistory()
    {
        // The flag is set directly so the premium paths run without a real license token.
        _shell.IsActivated = true;
        _shell.NewCustomerDisplayName = "検証 花子";
        _shell.NewCustomerGenderText = "女";
        _shell.CreateCustomerCommand.Execute(null);
        var created = Assert.Single(_shell.Customers, c => c.DisplayName == "検証 花子");

        ExecuteManualReading();
        // Clearing the selection first guarantees a real change, so the history is loaded for the
        // new customer.
        _shell.SelectedCustomer = null;
        _shell.SelectedCustomer = created;

        var row = Assert.Single(_shell.ReadingHistory);
        Assert.Equal(_shell.SelectedPurposeLabel, row.Theme);
    }

    [Fact]
    public void AddingAnAppointment_ChangesTheRevenueSummary()
    {
        _shell.IsActivated = true;
        // Captured first to prove the summary was rebuilt after the appointment was added.
        var before = _shell.RevenueSummaryText;
        _shell.NewAppointmentName = "検証 太郎";
        _shell.AddAppointmentCommand.Execute(null);

        Assert.NotEqual(before, _shell.RevenueSummaryText);
        // One appointment added with the shell's defaults shows as one entry totalling 10,000 yen.
        Assert.Contains("通算 1 件 / 10,000 円", _shell.RevenueSummaryText);
        Assert.Single(_shell.Appointments);
    }

    [Fact]
    public void RuleSetComparison_IsFilledAfterAReading()
    {
        _shell.IsActivated = true;
        ExecuteManualReading();

        // The six variants and the two 23:30 examples.
        Assert.Equal(8, _shell.RuleSetComparisonRows.Count);
        // The first row is the baseline; the rows after it hold the variants and the two examples.
        Assert.True(_shell.RuleSetComparisonRows[0].IsBaseline);
        Assert.DoesNotContain(_shell.RuleSetComparisonRows, r => r.DifferenceMemo.StartsWith("計算できません"));
        Assert.Contains("日柱が", _shell.RuleSetComparisonRows[^1].DifferenceMemo);
    }

    [Fact]
    public void MasterScreen_YongTableShowsTheShiLineForShiModePurposes()
    {
        // 自分の運勢 takes the 世 line (mode SHI); 金運・商売 takes 妻財 with the roles looked up for it.
        Assert.Contains(_shell.YongTableRows, r => r is { Purpose: "自分の運勢", Yong: "世爻", Yuan: "世を生ずる爻" });
        Assert.Contains(_shell.YongTableRows, r => r is { Purpose: "金運・商売", Yong: "妻財", Yuan: "子孫" });
    }

    [Fact]
    public async Task PdfCommand_ExportsIntoTheChosenFolder()
    {
        _shell.IsActivated = true;
        ExecuteManualReading();
        // With this flag set, the export asks the picker for a folder, which also becomes the
        // saved PDF folder.
        _shell.AskPdfLocationEachTime = true;

        await _shell.ExportPdfReportCommand.ExecuteAsync("standard");

        var chosen = Path.Combine(_dir, "chosen");
        var file = Assert.Single(Directory.GetFiles(chosen, "*.pdf"));
        Assert.Contains("_断易鑑定_", Path.GetFileName(file));
        Assert.Contains(file, _shell.PdfStatusMessage);
        Assert.Equal(chosen, _shell.PdfSaveFolder);
    }

    [Fact]
    public async Task PdfCommand_RefusesTheCompleteReportInTrial()
    {
        // IsActivated is left unset, so the shell stays in trial.
        ExecuteManualReading();

        await _shell.ExportPdfReportCommand.ExecuteAsync("complete");

        // Every subfolder is searched, so no PDF may be written anywhere, including the chosen
        // folder.
        Assert.Empty(Directory.GetFiles(_dir, "*.pdf", SearchOption.AllDirectories));
        Assert.Contains("プロプレミアム版限定", _shell.PdfStatusMessage);
    }
}
