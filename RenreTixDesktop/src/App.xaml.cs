/*
 * Startup of the desktop app, which either runs a single command-line task and exits or opens the
 * main window. OnStartup first sets the calendar, the skin and the premium flag, then builds the
 * dependency-injection container from ConfigureServices. Every command-line handler receives that
 * container. The switches are checked in a fixed order and the first one present wins: its handler
 * runs, the process shuts down with an exit code, and no window is shown. TryGetArgValue reads
 * switch values, and OnExit disposes the container.
 */
using System.Windows;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Application.Practice;
using FortuneKit.LocalAi;
using FortuneKit.Licensing;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using FortuneKit.Wpf;
using FortuneKit.Wpf.Services;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Services;
using RenreTix.Presentation.ViewModels;
using RenreTix.Pdf;
using RenreTix.Rulesets;
using RenreTix.Text;
using Microsoft.Extensions.DependencyInjection;

namespace RenreTix.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Holds the container built in OnStartup. It stays null until BuildServiceProvider runs, which
    /// is why OnExit disposes it with ?. .
    /// </summary>
    private ServiceProvider? _serviceProvider;

    /// <summary>
    /// The order matters here. The culture, skin and container are set up before any switch is
    /// examined, and every switch branch ends with Shutdown followed by return. Shutdown does not
    /// stop OnStartup by itself, so without the return, control would fall through to later
    /// switches and to showing the main window.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // This runs before any service is built or any argument is parsed, so later date handling
        // in this process sees the calendar it sets.
        AppCulture.EnsureGregorianCalendar();
        base.OnStartup(e);
        // 通常の配布版ではプレミアムの読み物ライブラリを有効にしない。
        RenreTix.Text.Library.PremiumReadingLibrary.Enabled = RenreTix.Presentation.Navigation.AppEdition.IsPremium;

        // The skin is applied before any window is created. The WPF-UI accent is applied only when
        // the skin reports that it is active.
        FortuneSkin.Apply(this);
        if (FortuneSkin.IsActive)
        {
            // 断易らしい緑に合わせ、WPF-UI（標準ボタンや標準コンボボックスなど）も同じ色にする。
            Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(
                System.Windows.Media.Color.FromRgb(0x0E, 0x6E, 0x5C), Wpf.Ui.Appearance.ApplicationTheme.Light);
        }

        // The container is built before any switch is parsed because the command-line handlers
        // resolve their services from it. Singletons registered by type or factory are created on
        // first resolution, so a command only builds the services it actually requests.
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // The key-generation switch is checked first. If several switches are given, the earliest
        // check in this method decides which one runs.
        var licenseKeygenPath = TryGetArgValue(e.Args, "--license-keygen");
        if (licenseKeygenPath is not null)
        {
            RenreTix.Desktop.Cli.LicenseCli.GenerateKeys(licenseKeygenPath);
            Shutdown(0);
            return;
        }

        // Enumerable.Contains matches only an exact, case-sensitive token. So this switch must
        // appear bare: "--license-issue=x" or a different letter case will not trigger it. If
        // --reason is missing, it defaults to "purchase".
        if (e.Args.Contains("--license-issue"))
        {
            RenreTix.Desktop.Cli.LicenseCli.IssueToken(
                keyPath: TryGetArgValue(e.Args, "--key"),
                requestPath: TryGetArgValue(e.Args, "--request"),
                reason: TryGetArgValue(e.Args, "--reason") ?? "purchase",
                outPath: TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }

        // The count falls back to 100 when --count is absent or not an integer. For example,
        // "--count=25" gives 25 and "--count abc" gives 100. A negative value such as "-5" parses
        // and is passed through unchanged.
        if (e.Args.Contains("--license-batch"))
        {
            // 購入者向けのトークンをまとめて発行する。
            var batchCount = int.TryParse(TryGetArgValue(e.Args, "--count"), out var c) ? c : 100;
            RenreTix.Desktop.Cli.LicenseCli.GenerateBatch(
                keyPath: TryGetArgValue(e.Args, "--key"),
                count: batchCount,
                outPath: TryGetArgValue(e.Args, "--out"),
                prefix: TryGetArgValue(e.Args, "--prefix") ?? "DNK");
            Shutdown(0);
            return;
        }

        // The computer name is the machine name and the user name joined by "|", for example
        // "PC1|user1". Only the request code is written to the file, with no trailing newline.
        var licenseRequestPath = TryGetArgValue(e.Args, "--license-request");
        if (licenseRequestPath is not null)
        {
            var computer = System.Environment.MachineName + "|" + System.Environment.UserName;
            var request = _serviceProvider.GetRequiredService<CreateManualActivationRequestUseCase>().Execute(
                productName: "PRO-LICENSE",
                computerName: computer);
            System.IO.File.WriteAllText(licenseRequestPath, request.RequestCode);
            Shutdown(0);
            return;
        }

        // The value is trimmed before activation, so stray spaces around the token path are
        // removed. The same ACTIVATED or FAILED line goes to the console and, if --out is given,
        // to that file with a newline. The exit code is 0 on activation and 1 otherwise.
        var licenseActivatePath = TryGetArgValue(e.Args, "--license-activate");
        if (licenseActivatePath is not null)
        {
            var activation = _serviceProvider.GetRequiredService<ActivateLicenseUseCase>();
            var result = activation.Execute(licenseActivatePath.Trim());
            var line = result.IsActivated
                ? $"ACTIVATED: {result.Detail}"
                : $"FAILED: {result.Detail}";
            System.Console.WriteLine(line);
            var actOut = TryGetArgValue(e.Args, "--out");
            if (actOut is not null) System.IO.File.WriteAllText(actOut, line + System.Environment.NewLine);
            Shutdown(result.IsActivated ? 0 : 1);
            return;
        }

        // Here the exit code is fixed at 0 after the handler returns. The export branches further
        // down pass their boolean result instead.
        var licenseVerifyPath = TryGetArgValue(e.Args, "--license-verify");
        if (licenseVerifyPath is not null)
        {
            RenreTix.Desktop.Cli.VerificationCli.VerifyLicenseKey(_serviceProvider, licenseVerifyPath, TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }

        var selfTestPath = TryGetArgValue(e.Args, "--self-test");
        if (selfTestPath is not null)
        {
            RenreTix.Desktop.Cli.VerificationCli.RunSelfTest(_serviceProvider, selfTestPath);
            Shutdown(0);
            return;
        }

        // When --q is absent, the chat test asks a fixed Japanese question about the key term of
        // the method.
        var chatTestPath = TryGetArgValue(e.Args, "--chat-test");
        if (chatTestPath is not null)
        {
            RenreTix.Desktop.Cli.VerificationCli.RunChatTest(_serviceProvider, chatTestPath, TryGetArgValue(e.Args, "--q") ?? "用神って何ですか？");
            Shutdown(0);
            return;
        }

        var socialTestPath = TryGetArgValue(e.Args, "--social-test");
        if (socialTestPath is not null)
        {
            RenreTix.Desktop.Cli.VerificationCli.RunSocialTest(_serviceProvider, socialTestPath);
            Shutdown(0);
            return;
        }

        // The trial sample mode is switched on only by an exact "--trial" token. --pdf-kind is
        // passed as raw text, or null, for the handler to interpret.
        var exportSamplePdfPath = TryGetArgValue(e.Args, "--export-sample-pdf");
        if (exportSamplePdfPath is not null)
        {
            RenreTix.Desktop.Cli.VerificationCli.ExportSamplePdf(
                _serviceProvider,
                exportSamplePdfPath,
                TryGetArgValue(e.Args, "--pdf-kind"),
                trial: e.Args.Contains("--trial"));
            Shutdown(0);
            return;
        }

        // Year and month go through as raw strings, so parsing and defaults happen in the handler.
        // A false result gives exit code 1.
        var exportCalendarPdfPath = TryGetArgValue(e.Args, "--export-calendar-pdf");
        if (exportCalendarPdfPath is not null)
        {
            // 暦を印刷用PDFに書き出す。
            var ok = RenreTix.Desktop.Cli.ProToolsCli.ExportCalendar(
                _serviceProvider,
                exportCalendarPdfPath,
                TryGetArgValue(e.Args, "--year"),
                TryGetArgValue(e.Args, "--month"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // All date, count and seed values are forwarded unparsed. A missing switch reaches the
        // handler as null.
        var exportTakujitsuPdfPath = TryGetArgValue(e.Args, "--export-takujitsu-pdf");
        if (exportTakujitsuPdfPath is not null)
        {
            // 日取りの鑑定結果をPDFに書き出す。
            var ok = RenreTix.Desktop.Cli.ProToolsCli.ExportTakujitsu(
                _serviceProvider,
                exportTakujitsuPdfPath,
                TryGetArgValue(e.Args, "--from"),
                TryGetArgValue(e.Args, "--days"),
                TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--purpose"),
                TryGetArgValue(e.Args, "--cast-at"),
                TryGetArgValue(e.Args, "--seed"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportTechoPdfPath = TryGetArgValue(e.Args, "--export-techo-pdf");
        if (exportTechoPdfPath is not null)
        {
            // 手帳の印刷物をPDFに書き出す。
            var ok = RenreTix.Desktop.Cli.ProToolsCli.ExportTecho(
                _serviceProvider,
                exportTechoPdfPath,
                TryGetArgValue(e.Args, "--year"),
                TryGetArgValue(e.Args, "--name"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --prior-lines is optional and is forwarded as null when absent.
        var exportDiffPdfPath = TryGetArgValue(e.Args, "--export-diff-pdf");
        if (exportDiffPdfPath is not null)
        {
            // 前回の卦（任意）との差分をPDFに書き出す。
            var ok = RenreTix.Desktop.Cli.ProToolsCli.ExportDiff(
                _serviceProvider,
                exportDiffPdfPath,
                TryGetArgValue(e.Args, "--from"),
                TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--purpose"),
                TryGetArgValue(e.Args, "--cast-at"),
                TryGetArgValue(e.Args, "--seed"),
                TryGetArgValue(e.Args, "--prior-lines"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // プレミアム書出しのデザインテーマを任意で指定する。
        RenreTix.Desktop.Cli.PremiumOfficeCli.DesignThemeId = TryGetArgValue(e.Args, "--design-theme");

        var exportRulesetPdfPath = TryGetArgValue(e.Args, "--export-ruleset-pdf");
        if (exportRulesetPdfPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportRuleset(_serviceProvider, exportRulesetPdfPath,
                TryGetArgValue(e.Args, "--name"), TryGetArgValue(e.Args, "--purpose"), TryGetArgValue(e.Args, "--cast-at"), TryGetArgValue(e.Args, "--seed"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportFamilyPdfPath = TryGetArgValue(e.Args, "--export-family-pdf");
        if (exportFamilyPdfPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportFamily(_serviceProvider, exportFamilyPdfPath, TryGetArgValue(e.Args, "--family-count"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportMailDraftPath = TryGetArgValue(e.Args, "--export-mail-draft");
        if (exportMailDraftPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportMailDraft(_serviceProvider, exportMailDraftPath,
                TryGetArgValue(e.Args, "--chars"), TryGetArgValue(e.Args, "--theme"),
                TryGetArgValue(e.Args, "--name"), TryGetArgValue(e.Args, "--cast-at"), TryGetArgValue(e.Args, "--seed"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportLecturerKitPath = TryGetArgValue(e.Args, "--export-lecturer-kit");
        if (exportLecturerKitPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportLecturerKit(_serviceProvider, exportLecturerKitPath,
                TryGetArgValue(e.Args, "--level"), TryGetArgValue(e.Args, "--name"), TryGetArgValue(e.Args, "--purpose"),
                TryGetArgValue(e.Args, "--cast-at"), TryGetArgValue(e.Args, "--seed"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportFollowUpPath = TryGetArgValue(e.Args, "--export-followup");
        if (exportFollowUpPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportFollowUp(_serviceProvider, exportFollowUpPath, TryGetArgValue(e.Args, "--months"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportPrepSheetPath = TryGetArgValue(e.Args, "--export-prepsheet");
        if (exportPrepSheetPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportPrepSheet(_serviceProvider, exportPrepSheetPath, TryGetArgValue(e.Args, "--date"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportSnsPath = TryGetArgValue(e.Args, "--export-sns");
        if (exportSnsPath is not null)
        {
            // Weekly mode is detected with a case-insensitive match on the bare token. This
            // differs from the case-sensitive Contains checks used elsewhere, and a form like
            // "--week=1" will not match.
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportSns(_serviceProvider, exportSnsPath, TryGetArgValue(e.Args, "--date"),
                TryGetArgValue(e.Args, "--template"), TryGetArgValue(e.Args, "--size"), TryGetArgValue(e.Args, "--color"),
                weekly: e.Args.Any(a => a.Equals("--week", StringComparison.OrdinalIgnoreCase)));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportMonthlyPath = TryGetArgValue(e.Args, "--export-monthly-pdf");
        if (exportMonthlyPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportMonthly(_serviceProvider, exportMonthlyPath,
                TryGetArgValue(e.Args, "--year"), TryGetArgValue(e.Args, "--name"), TryGetArgValue(e.Args, "--purpose"), TryGetArgValue(e.Args, "--seed"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportTextPath = TryGetArgValue(e.Args, "--export-text");
        if (exportTextPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportText(_serviceProvider, exportTextPath,
                TryGetArgValue(e.Args, "--format"), TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--purpose"), TryGetArgValue(e.Args, "--cast-at"), TryGetArgValue(e.Args, "--seed"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportIcsPath = TryGetArgValue(e.Args, "--export-ics");
        if (exportIcsPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportIcs(_serviceProvider, exportIcsPath,
                TryGetArgValue(e.Args, "--from"), TryGetArgValue(e.Args, "--days"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var exportBatchPath = TryGetArgValue(e.Args, "--export-batch");
        if (exportBatchPath is not null)
        {
            var ok = RenreTix.Desktop.Cli.PremiumOfficeCli.ExportBatch(_serviceProvider, exportBatchPath,
                TryGetArgValue(e.Args, "--kinds"), TryGetArgValue(e.Args, "--year"), TryGetArgValue(e.Args, "--ids"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // The --screen value defaults to "chart". The render height falls back to 920 when it is
        // missing or unparsable. The tab index is null unless --tab parses as an integer.
        var renderUiPath = TryGetArgValue(e.Args, "--render-ui");
        if (renderUiPath is not null)
        {
            var renderHeightText = TryGetArgValue(e.Args, "--render-height");
            RenreTix.Desktop.Cli.VerificationCli.RenderUi(
                _serviceProvider,
                renderUiPath,
                TryGetArgValue(e.Args, "--screen") ?? "chart",
                TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--question"),
                TryGetArgValue(e.Args, "--purpose"),
                TryGetArgValue(e.Args, "--cast-at"),
                TryGetArgValue(e.Args, "--seed"),
                TryGetArgValue(e.Args, "--ruleset"),
                e.Args.Contains("--trial"),
                renderHeightText is not null && double.TryParse(renderHeightText, out var rh) ? rh : 920,
                int.TryParse(TryGetArgValue(e.Args, "--tab"), out var rt) ? rt : null);
            Shutdown(0);
            return;
        }

        // ローカルAIモデルが無ければ、入手を案内する。
        ModelDownloadDialog.EnsureModel(BramerelAppPlatform.LocalAi);

        // ShellViewModel is a singleton, so the screen applied here lives on the same instance
        // that every later resolution of ShellViewModel returns. Trial mode is left unchanged.
        var openScreenKey = TryGetArgValue(e.Args, "--open-screen");
        var shell = _serviceProvider.GetRequiredService<ShellViewModel>();
        if (openScreenKey is not null)
        {
            RenreTix.Desktop.Cli.VerificationCli.ApplyScreen(shell, openScreenKey, keepTrial: true);
        }

        // The main window is shown before the update check starts, so that window is available to
        // the check when it is passed in.
        var main = _serviceProvider.GetRequiredService<MainWindow>();
        main.Show();
        // 新しい版があるかをバックグラウンドで確認する。
        UpdatePrompt.StartBackgroundCheck(main, "renretix", showIfLatest: true);
    }

    /// <summary>
    /// Disposing the provider also disposes the IDisposable singletons it created. If startup
    /// stopped before the container was built, the field is null and nothing is disposed.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Most services are singletons shared across the app. Use cases are transient, so each
    /// resolution gets a new instance. Factory lambdas are used where a constructor needs a file
    /// path from BramerelAppPlatform or a concrete dependency.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("RenreTix"));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();

        services.AddSingleton<ILicenseService, LicenseService>();
        // The license manager is given the license service, a PEM-encoded public key and the path
        // where the token is stored.
        services.AddSingleton<ILicenseManager>(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseService>(),
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyCcF362j+Q8TfYVEU9gI8v5VQVWa\nrYS6AWyQS1HbTJ17LwyXGivFgv1pSd5+qK8SCqzMk3CRUqqrKKQ53R9Biw==\n-----END PUBLIC KEY-----\n",
            BramerelAppPlatform.LicenseTokenPath));
        services.AddSingleton(_ => BramerelMasters.Default);
        // The engine is built once from the solar-term CSV path and the shared master data. The
        // composers below receive that same engine instance.
        services.AddSingleton<IBramerelEngine>(sp => new BramerelEngine(
            BramerelAppPlatform.SolarTerm24CsvPath,
            sp.GetRequiredService<BramerelMasters>()));
        services.AddSingleton<BramerelTextRepository>();
        services.AddSingleton<BramerelReadingComposer>(sp => new BramerelReadingComposer(
            sp.GetRequiredService<IBramerelEngine>(),
            sp.GetRequiredService<BramerelTextRepository>(),
            sp.GetRequiredService<BramerelMasters>()));
        services.AddSingleton<IBramerelCompatibilityComposer>(sp => new BramerelCompatibilityComposer(
            sp.GetRequiredService<IBramerelEngine>(),
            sp.GetRequiredService<BramerelTextRepository>()));
        // The profile store is created with the user rule-set path from BramerelAppPlatform.
        services.AddSingleton(_ => new RulesetProfileStore(BramerelAppPlatform.UserRulesetPath));

        services.AddSingleton<IReportLayoutStore>(_ => new JsonReportLayoutStore(BramerelAppPlatform.ReportLayoutPath));
        services.AddSingleton<ReportStudioViewModel>();
        services.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(BramerelAppPlatform.CockpitNoteStorePath));
        services.AddSingleton<LiveCockpitViewModel>();
        services.AddSingleton<IReadingSnapshotStore>(_ => new JsonReadingSnapshotStore(BramerelAppPlatform.ReadingSnapshotStorePath));
        // The calendar is taken from the engine by casting to the concrete BramerelEngine. If the
        // IBramerelEngine registration ever returns another type, resolving IBramerelCalendar throws
        // InvalidCastException.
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
        services.AddSingleton<ISnsCardImageExporter, RenreTix.Desktop.Rendering.SnsCardImageExporter>();
        services.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(BramerelAppPlatform.MailTemplatesPath));
        services.AddSingleton<MailReadingPackViewModel>();

        // The class is registered once and both interfaces forward to it. Export and preview
        // therefore share one instance.
        services.AddSingleton<BramerelPdfReportExporter>();
        services.AddSingleton<IReadingReportExporter>(sp => sp.GetRequiredService<BramerelPdfReportExporter>());
        services.AddSingleton<IReadingReportPreviewer>(sp => sp.GetRequiredService<BramerelPdfReportExporter>());
        services.AddTransient<ExportPdfReportUseCase>();
        services.AddSingleton<IConfirmationDialog, WpfConfirmationDialog>();
        services.AddTransient<DeleteCustomerUseCase>();

        // One host is shared by the text polisher, the chat assistant and the social-post
        // generator below.
        services.AddSingleton<LlamaServerHost>(_ => new LlamaServerHost(BramerelAppPlatform.LocalAi));
        // The Japanese prompt tells the model to rewrite a reading into natural polite Japanese.
        // It must keep every technical term, date, judgment and 【...】 heading as written, and must
        // add no new claims or repetition. The offline polisher is given a fixed Japanese
        // disclaimer sentence.
        services.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(
            sp.GetRequiredService<LlamaServerHost>(),
            "あなたは断易（五行易・六爻）の鑑定文を整える日本語の編集者です。渡された鑑定文を、意味・事実・占いの判断を一切変えずに、より自然で読みやすい敬体の日本語へ整えてください。本卦・変卦・世爻・応爻・用神・原神・忌神・仇神・六親（父母・兄弟・子孫・妻財・官鬼）・六獣・月建・日辰・旬空・月破・日破・暗動・回頭生・回頭剋・進神・退神・伏神・応期などの専門用語と、干支・五行・爻位（初爻〜上爻）・卦名・日付は、意味を解釈し直さず、そのままの表記で残すこと。用神の旺衰の判定や応期の候補を変えたり、新しい主張・断定・運勢の予言・誇張は決して追加しないこと。同じ内容を繰り返さないこと。セクション見出し【...】と文章の構成はそのまま保つこと。出力は整えた鑑定文の本文のみとし、説明や前置き・箇条書き化は行わないこと。",
            new OfflineTextPolisher("本鑑定は断易の古典技法に基づく参考情報としてお読みください。")));
        // 常駐アシスタント。軽量AIが使えないときは案内文を返す。
        services.AddSingleton<ILocalAiChat>(sp => new LocalAiChatService(
            sp.GetRequiredService<LlamaServerHost>(),
            unavailableReply: "このPCでは軽量AIが利用できないため、AIによる回答はできません。操作方法は「お読みください」ガイド、断易の用語は「用語辞典・用神表」画面をご覧ください。"));
        services.AddTransient<AskAiAssistantUseCase>();
        // SNS投稿文の生成。ローカルAIが使えなければオフラインの定型文を使う。
        services.AddSingleton<OfflineSocialPostComposer>();
        // The generator receives the shared host and the offline composer as its second
        // dependency.
        services.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(
            sp.GetRequiredService<LlamaServerHost>(),
            sp.GetRequiredService<OfflineSocialPostComposer>()));
        services.AddTransient<GenerateSocialPostUseCase>();
        // The practitioner profile store gets both a file path and the platform's default profile.
        services.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(
            BramerelAppPlatform.PractitionerProfilePath, BramerelAppPlatform.DefaultProfile));
        services.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(BramerelAppPlatform.AppStatePath));
        services.AddSingleton<ISaveLocationPicker, WpfSaveLocationPicker>();

        // The data options are registered as a ready-made instance. The backup service reads
        // DatabasePath from them, so the backup and the repositories refer to the same database
        // file.
        services.AddSingleton(BramerelAppPlatform.CreateDataOptions());
        services.AddSingleton<IApplicationBackupService>(provider =>
            new EncryptedBackupService(provider.GetRequiredService<SqliteDataOptions>().DatabasePath, BramerelAppPlatform.BackupFormat));
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();

        // Each use case is transient, so every GetRequiredService call returns a new object built
        // from the shared singletons.
        services.AddTransient<RunFirstDiagnosticsUseCase>();
        services.AddTransient<CreateManualActivationRequestUseCase>();
        services.AddTransient<GetLicenseStatusUseCase>();
        services.AddTransient<ActivateLicenseUseCase>();
        services.AddTransient<GetStartupRouteUseCase>();
        services.AddTransient<InitializeCustomerStoreUseCase>();
        services.AddTransient<SearchCustomersUseCase>();
        services.AddTransient<CreateCustomerUseCase>();
        services.AddTransient<UpdateCustomerUseCase>();
        services.AddTransient<CreateReadingSessionUseCase>();
        services.AddTransient<ListReadingSessionsUseCase>();
        services.AddTransient<CreateBackupUseCase>();
        services.AddTransient<RestoreBackupUseCase>();
        services.AddTransient<PolishReadingTextUseCase>();
        services.AddTransient<InitializePracticeStoreUseCase>();
        services.AddTransient<CreateAppointmentUseCase>();
        services.AddTransient<ListAppointmentsUseCase>();
        services.AddTransient<GetRevenueSummaryUseCase>();
        services.AddTransient<GetMonthlyRevenueUseCase>();

        // The shell view model and the main window are singletons, so OnStartup and any later
        // resolution get the same objects.
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Returns the value of a switch written either as two tokens ("--out a.pdf" gives "a.pdf") or
    /// as one token ("--out=\"a b.pdf\"" gives "a b.pdf"). The key match is case-insensitive, and
    /// the first matching token wins. A key that is the last token with no "=" has no value, so the
    /// loop continues and can return null. The next token is returned even if it is itself a
    /// switch: "--out --trial" gives "--trial".
    /// </summary>
    private static string? TryGetArgValue(string[] args, string key)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // The i + 1 bound check keeps a trailing key from indexing past the end of the array.
            if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }

            // The "=" is appended to the key, so "--name" does not match a token such as
            // "--name-x".
            if (args[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                // The slice starts just after "key=", and Trim removes quotes at both ends only.
                // For example, "--year=2025" becomes "2025".
                return args[i][(key.Length + 1)..].Trim('"');
            }
        }

        return null;
    }
}
