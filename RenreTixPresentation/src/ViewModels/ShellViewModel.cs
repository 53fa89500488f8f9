/*
 * Serves as the main screen's state for a divination desk app: it holds bound fields for intake,
 * charts, customers, compatibility, appointments, fortunes, lookup tables and previews, and it
 * receives every service it uses through its constructor. The constructor runs in a fixed order.
 * It stores the services, loads the user rule set profile, builds navigation and the master lookup
 * tables, checks diagnostics, the license and trial limits, and then loads customers, practice
 * data and alerts. Throughout that setup _suppressRecompute stays true. Only after it is cleared
 * does the constructor compose the initial sample reading, route to the start screen and sync the
 * navigation selection. The last request, cast and document fields carry one reading's state to
 * the chart, fortune and preview fields.
 */
using System.Text.Json;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Presentation.Services;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Licensing;
using FortuneKit.Security;
using ChatBubble = FortuneKit.Presentation.Models.ChatBubble;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Presentation.Models;
using RenreTix.Presentation.Navigation;
using RenreTix.Rulesets;
using RenreTix.Text;

namespace RenreTix.Presentation.ViewModels;

/// <summary>
/// 断易プロ鑑定ソフトのシェル。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// These service fields are readonly and are assigned only in the constructor, so each keeps
    /// the instance it was given for the shell's whole life.
    /// </summary>
    readonly BramerelReadingComposer _readingComposer;
    readonly IBramerelCompatibilityComposer _compatibilityComposer;
    readonly BramerelMasters _masters;
    readonly BramerelTextRepository _text;
    /// <summary>
    /// This field is nullable because its constructor parameter defaults to null, so code that
    /// writes the user profile has to cope with having no store.
    /// </summary>
    readonly RulesetProfileStore? _userProfileStore;
    readonly ExportPdfReportUseCase _exportPdf;
    readonly IReadingReportPreviewer _previewer;
    readonly DeleteCustomerUseCase _deleteCustomer;
    readonly IConfirmationDialog _confirmationDialog;
    readonly PolishReadingTextUseCase _polishText;
    readonly InitializeCustomerStoreUseCase _initializeCustomerStore;
    readonly SearchCustomersUseCase _searchCustomers;
    readonly CreateCustomerUseCase _createCustomer;
    readonly CreateReadingSessionUseCase _createReadingSession;
    readonly ListReadingSessionsUseCase _listReadingSessions;
    readonly InitializePracticeStoreUseCase _initializePractice;
    readonly CreateAppointmentUseCase _createAppointment;
    readonly ListAppointmentsUseCase _listAppointments;
    readonly GetRevenueSummaryUseCase _getRevenue;
    readonly GetMonthlyRevenueUseCase _getMonthlyRevenue;
    /// <summary>
    /// The constructor fills this from SafeUserProfile and then passes it straight to
    /// LoadUserRuleSetFields, before any other setup step.
    /// </summary>
    RulesetProfile _userProfile;
    /// <summary>
    /// The constructor sets this true at the start and clears it just before ComposeInitialSample.
    /// Handlers that check it can therefore tell bulk setup assignments apart from later edits.
    /// </summary>
    bool _suppressRecompute;

    public PresentationModeViewModel Presentation { get; } = new();
    public LibraryViewerViewModel Library { get; } = new();
    public ObservableCollection<CustomerListItem> Customers { get; } = new();
    /// <summary>通常/プレミアムで構成が異なるナビ項目。</summary>
    IReadOnlyList<NavItem> EditionNavItems { get; set; } = Array.Empty<NavItem>();

    /// <summary>
    /// 「流派を更新」の現在値。
    /// </summary>
    [ObservableProperty] string _selectedRuleSetId = "SEISHU_ZOSAN";
    /// <summary>
    /// Each option list is built from one RuleSetAxisLabels table per enum, and each matching
    /// selected field below starts from that same table.
    /// </summary>
    public IReadOnlyList<string> UserDayOptions { get; } = RuleSetAxisLabels.Labels<DayBoundaryMode>(RuleSetAxisLabels.Day);
    public IReadOnlyList<string> UserWangShuaiOptions { get; } = RuleSetAxisLabels.Labels<WangShuaiLevels>(RuleSetAxisLabels.WangShuai);
    public IReadOnlyList<string> UserChangedPalaceOptions { get; } = RuleSetAxisLabels.Labels<ChangedLinePalace>(RuleSetAxisLabels.ChangedPalace);
    public IReadOnlyList<string> UserKakushinOptions { get; } = RuleSetAxisLabels.Labels<KakushinMode>(RuleSetAxisLabels.Kakushin);
    public IReadOnlyList<string> UserJinshinOptions { get; } = RuleSetAxisLabels.Labels<JinshinPairs>(RuleSetAxisLabels.Jinshin);
    /// <summary>
    /// Each axis starts at entry 0 of its label table. Reordering a table therefore changes the
    /// default that the UI shows until the stored profile is applied.
    /// </summary>
    [ObservableProperty] string _userDay = RuleSetAxisLabels.Day[0].Label;
    [ObservableProperty] string _userWangShuai = RuleSetAxisLabels.WangShuai[0].Label;
    [ObservableProperty] string _userChangedPalace = RuleSetAxisLabels.ChangedPalace[0].Label;
    [ObservableProperty] string _userKakushin = RuleSetAxisLabels.Kakushin[0].Label;
    [ObservableProperty] string _userJinshin = RuleSetAxisLabels.Jinshin[0].Label;
    [ObservableProperty] string _userRuleSetStatus = "5つの軸を選び「ユーザー定義流派を保存」を押してください。";
    /// <summary>
    /// This overrides the base class seeds with this app's three hashtags.
    /// </summary>
    protected override IReadOnlyList<string> SocialPostHashtagSeeds { get; } = new[] { "断易", "易占い", "占い" };
    public ObservableCollection<SelectableMember> GroupMembers { get; } = new();
    public ObservableCollection<CustomerAlert> CustomerAlerts { get; } = new();
    public ObservableCollection<ReadingHistoryRow> ReadingHistory { get; } = new();
    /// <summary>
    /// The last entry, 不明, is the default for both the new customer and the intake gender fields.
    /// </summary>
    public IReadOnlyList<string> GenderOptions { get; } = new[] { "男", "女", "不明" };
    [ObservableProperty] string _newCustomerDisplayName = "";
    [ObservableProperty] string _newCustomerKana = "";
    [ObservableProperty] string _newCustomerGenderText = "不明";
    [ObservableProperty] string _newCustomerMemo = "";

    [ObservableProperty] CustomerListItem? _selectedCustomer;
    [ObservableProperty] CustomerListItem? _selectedCompatibilityCustomerB;
    [ObservableProperty] string _readingHistoryStatus = "顧客を選ぶと、その方の鑑定履歴を表示します。";
    [ObservableProperty] string _alertSummary = "鑑定履歴のある顧客を表示します。";
    [ObservableProperty] string _groupSummary = "メンバーを2名以上選び「グループ相性を計算」を押してください。";
    [ObservableProperty] string _compatibilitySvg = "";
    [ObservableProperty] BramerelCompatibilityDocument? _lastCompatibility;
    public ObservableCollection<GroupPairRow> GroupPairs { get; } = new();
    public ObservableCollection<AppointmentDto> Appointments { get; } = new();
    public ObservableCollection<MonthlyRevenueDto> MonthlyRevenue { get; } = new();
    [ObservableProperty] string _newAppointmentName = "";
    /// <summary>
    /// This default comes from DateTime.Now, the machine's local clock, while the intake and lookup
    /// dates come from NowJst(), so the two can show different days.
    /// </summary>
    [ObservableProperty] string _newAppointmentDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
    /// <summary>
    /// The fee is held as text bound to the input box, with a default of 10000.
    /// </summary>
    [ObservableProperty] string _newAppointmentFee = "10000";
    [ObservableProperty] string _newAppointmentTheme = "自分の運勢";
    /// <summary>
    /// This placeholder shows zero bookings and zero yen until practice data replaces it.
    /// </summary>
    [ObservableProperty] string _revenueSummaryText = "予約 0 件 / 今月売上 0 円";

    public IReadOnlyList<string> ReadingThemeOptions { get; } = PurposeCatalog.Labels;
    /// <summary>
    /// It starts null, and the initial FortuneStatus text asks the user to cast a hexagram before
    /// fortunes appear.
    /// </summary>
    BramerelFortuneDocument? _fortuneDocument;
    public ObservableCollection<FortuneMonthItem> YearFortunes { get; } = new();
    public ObservableCollection<FortuneDayItem> MonthFortunes { get; } = new();
    [ObservableProperty] string _fortuneTargetDateText = "";
    [ObservableProperty] string _fortuneStatus = "運勢を表示するには、鑑定実行で卦を立ててください。";
    [ObservableProperty] FortuneDayItem? _dayFortune;
    [ObservableProperty] string _fortuneYearSvg = "";
    public IReadOnlyList<int> FortuneYearOptions { get; } = Array.Empty<int>();
    readonly ITextReportExporter _textReportExporter;
    readonly IIcsExporter _icsExporter;
    [ObservableProperty] string _officeTextExportStatus;
    [ObservableProperty] string _icsFromDateText = DateTime.Now.ToString("yyyy/MM/dd");
    [ObservableProperty] string _icsDaysText = "30";
    [ObservableProperty] string _icsExportStatus;
    [ObservableProperty] string _intakeDisplayName = "山田 太郎";
    [ObservableProperty] string _intakeGenderText = "不明";
    [ObservableProperty] string _intakeQuestion = "";
    /// <summary>
    /// The default purpose is the label of default(Purpose), which is the enum's zero value, so
    /// reordering Purpose changes which theme is preselected.
    /// </summary>
    [ObservableProperty] string _selectedPurposeLabel = PurposeCatalog.LabelOf(default(Purpose));
    [ObservableProperty] IReadOnlyList<string> _purposeOptions = PurposeCatalog.Labels;
    /// <summary>
    /// The default cast method is the first catalog label, and CastMethodOptions exposes the same
    /// catalog list.
    /// </summary>
    [ObservableProperty] string _selectedCastMethodLabel = CastMethodCatalog.Labels[0];
    [ObservableProperty] bool _intakeUseNow = true;
    [ObservableProperty] string _intakeCastDateText = NowJst().ToString("yyyy/MM/dd");
    [ObservableProperty] string _intakeCastTimeText = NowJst().ToString("HH:mm");
    [ObservableProperty] string _manualLinesText = "";
    [ObservableProperty] string _coinSeedText = "";

    /// <summary>
    /// This field, together with _lastRequest and _currentCast, holds the most recent reading; they
    /// start null until a reading is composed.
    /// </summary>
    BramerelReadingDocument? _lastDocument;
    /// <summary>直近の鑑定内容。</summary>
    BramerelReadingRequest? _lastRequest;
    /// <summary>最後に実行した鑑定の卦。</summary>
    RenreTix.Core.Domain.CastResult? _currentCast;

    [ObservableProperty] ChartPresenter? _presenter;
    /// <summary>
    /// The SVG fields are empty strings rather than null before any reading, so bindings always
    /// receive text.
    /// </summary>
    [ObservableProperty] string _boardSvg = "";
    [ObservableProperty] string _yongCycleSvg = "";
    [ObservableProperty] string _gaugeSvg = "";
    [ObservableProperty] string _timingSvg = "";
    [ObservableProperty] string _castSummary = "「鑑定実行」で卦を立てます。";

    /// <summary>鑑定入力で選ぶ卦の立て方。</summary>
    public IReadOnlyList<string> CastMethodOptions { get; } = CastMethodCatalog.Labels;
    public IReadOnlyList<string> IntakeGenderOptions { get; } = new[] { "男", "女", "不明" };

    /// <summary>鑑定文の下書き。</summary>
    [ObservableProperty] string _readingEditorText;
    [ObservableProperty] TimingDayCell? _selectedTimingCell;
    string _defaultNarrative;
    string _readingSubjectKey;

    /// <summary>プレビュー文字列。</summary>
    [ObservableProperty] string _previewText;
    /// <summary>
    /// The notice begins with two blank lines and a rule, so it sits apart from whatever text comes
    /// before it.
    /// </summary>
    const string TrialTextFooterNotice =
        "\n\n----\n※体験版では、六爻盤と鑑定文の閲覧までをお試しいただけます。PDF鑑定書・相性鑑定・顧客管理・流派比較・運勢・実務は製品版の機能です。";
    [ObservableProperty] bool _isPreviewBusy;
    [ObservableProperty] string _previewStatus;
    /// <summary>
    /// This message is shown when a complete report is requested outside the premium edition.
    /// </summary>
    const string CompleteRefusedMessage = "完全鑑定書はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";

    /// <summary>
    /// Each element holds the bytes of one preview page.
    /// </summary>
    public ObservableCollection<byte[]> PreviewPages { get; } = new();
    /// <summary>
    /// The preview kind starts as "standard".
    /// </summary>
    string _previewKind = "standard";
    IReadOnlyList<PalaceRow> _palaceAll;

    public ObservableCollection<LookupRow> LookupRows { get; } = new();
    [ObservableProperty] string _lookupDateText = NowJst().ToString("yyyy/MM/dd");
    /// <summary>
    /// The time defaults to a fixed 12:00, while the date defaults to today from NowJst().
    /// </summary>
    [ObservableProperty] string _lookupTimeText = "12:00";
    [ObservableProperty] string _lookupStatus = "日付と時刻を入れると、その時点の月建・日辰・旬空を表示します。";
    [ObservableProperty] IReadOnlyList<PalaceRow> _palaceRows = Array.Empty<PalaceRow>();
    [ObservableProperty] string _palaceFilter = "";
    [ObservableProperty] IReadOnlyList<GlossaryRow> _glossaryRows = Array.Empty<GlossaryRow>();
    [ObservableProperty] string _glossaryFilter = "";
    [ObservableProperty] IReadOnlyList<MasterRow> _masterRows = Array.Empty<MasterRow>();

    /// <summary>
    /// This property is never null, because the constructor supplies a default when none is
    /// injected.
    /// </summary>
    public LiveCockpitViewModel LiveCockpit { get; }

    /// <summary>
    /// This field is never null either, because the constructor falls back to an
    /// EphemeralReadingSnapshotStore.
    /// </summary>
    readonly IReadingSnapshotStore _snapshotStore;
    public ReportStudioViewModel? ReportStudio { get; }

    /// <summary>決済メールを読み取って鑑定台へ差し込む窓口。</summary>
    public MailReadingPackViewModel? MailReadingPack { get; }

    [ObservableProperty] AppScreen _selectedScreen;
    [ObservableProperty] NavItem? _selectedNavItem;
    /// <summary>
    /// This flag guards against SelectedScreen and SelectedNavItem updating each other in a loop.
    /// The constructor aligns the two once at the end through SyncNavSelection.
    /// </summary>
    bool _isSyncingNav;

    /// <summary>
    /// The parameters before userProfileStore are required. The rest default to null, and only
    /// LiveCockpit and the snapshot store get a fallback; the other optional services stay null
    /// when omitted.
    /// </summary>
    public ShellViewModel(
        RunFirstDiagnosticsUseCase runDiagnostics,
        GetStartupRouteUseCase getStartupRoute,
        IAppStateStore appState,
        CreateManualActivationRequestUseCase createManualActivation,
        GetLicenseStatusUseCase getLicenseStatus,
        ActivateLicenseUseCase activateLicense,
        ISaveLocationPicker saveLocationPicker,
        AskAiAssistantUseCase askAiAssistant,
        CreateBackupUseCase createBackup,
        IPractitionerProfileStore profileStore,
        BramerelReadingComposer readingComposer,
        IBramerelCompatibilityComposer compatibilityComposer,
        BramerelMasters masters,
        BramerelTextRepository text,
        ExportPdfReportUseCase exportPdf,
        IReadingReportPreviewer previewer,
        DeleteCustomerUseCase deleteCustomer,
        IConfirmationDialog confirmationDialog,
        PolishReadingTextUseCase polishText,
        InitializeCustomerStoreUseCase initializeCustomerStore,
        SearchCustomersUseCase searchCustomers,
        CreateCustomerUseCase createCustomer,
        CreateReadingSessionUseCase createReadingSession,
        ListReadingSessionsUseCase listReadingSessions,
        InitializePracticeStoreUseCase initializePractice,
        CreateAppointmentUseCase createAppointment,
        ListAppointmentsUseCase listAppointments,
        GetRevenueSummaryUseCase getRevenue,
        GetMonthlyRevenueUseCase getMonthlyRevenue,
        RulesetProfileStore? userProfileStore = null,
        GenerateSocialPostUseCase? generateSocialPost = null,
        ReportStudioViewModel? reportStudio = null,
        LiveCockpitViewModel? liveCockpit = null,
        IReadingSnapshotStore? snapshotStore = null,
        MailReadingPackViewModel? mailReadingPack = null,
        ITextReportExporter? textReportExporter = null,
        IIcsExporter? icsExporter = null)
        : base(runDiagnostics, getStartupRoute, appState, createManualActivation, getLicenseStatus,
            activateLicense, saveLocationPicker, askAiAssistant, createBackup, profileStore, generateSocialPost)
    {
        ReportStudio = reportStudio;
        // When no cockpit is injected, a new one is built over an EphemeralCockpitNoteStore.
        LiveCockpit = liveCockpit ?? new LiveCockpitViewModel(new EphemeralCockpitNoteStore());
        _snapshotStore = snapshotStore ?? new EphemeralReadingSnapshotStore();
        MailReadingPack = mailReadingPack;
        _textReportExporter = textReportExporter;
        _icsExporter = icsExporter;
        _readingComposer = readingComposer;
        _compatibilityComposer = compatibilityComposer;
        _masters = masters;
        _text = text;
        _userProfileStore = userProfileStore;
        _exportPdf = exportPdf;
        _previewer = previewer;
        _deleteCustomer = deleteCustomer;
        _confirmationDialog = confirmationDialog;
        _polishText = polishText;
        _initializeCustomerStore = initializeCustomerStore;
        _searchCustomers = searchCustomers;
        _createCustomer = createCustomer;
        _createReadingSession = createReadingSession;
        _listReadingSessions = listReadingSessions;
        _initializePractice = initializePractice;
        _createAppointment = createAppointment;
        _listAppointments = listAppointments;
        _getRevenue = getRevenue;
        _getMonthlyRevenue = getMonthlyRevenue;
        // This is set before any bound property is assigned, so none of the setup assignments
        // below count as user edits.
        _suppressRecompute = true;
        // The profile has to be loaded before LoadUserRuleSetFields, which reads the rule set axes
        // from it.
        _userProfile = SafeUserProfile();
        LoadUserRuleSetFields(_userProfile);
        LoadBranding();
        // The collections are created before RunDiagnostics and the later loaders run, so those
        // calls find them non-null.
        NavItems = new ObservableCollection<NavItem>();
        EditionNavItems = BuildEditionNavItems();
        RuleSets = new ObservableCollection<RuleSetViewItem>();
        RuleSetComparisonRows = new ObservableCollection<SchoolCompareRow>();
        // GlossaryRows starts as the same list as GlossaryAll, and a filter later narrows only
        // GlossaryRows.
        GlossaryAll = MasterCatalog.BuildGlossary(_text);
        GlossaryRows = GlossaryAll;
        NajiaRows = MasterCatalog.BuildNajiaRows(_masters);
        PalaceRows = MasterCatalog.BuildPalaceRows(_masters);
        XunKongRows = MasterCatalog.BuildXunKongRows(_masters);
        YongTableRows = MasterCatalog.BuildYongTable(_masters);
        RelativeRows = MasterCatalog.BuildRelativeRows();
        BeastRows = MasterCatalog.BuildBeastRows();
        WangShuaiTableRows = MasterCatalog.BuildWangShuaiTable(_masters);
        // ApplyTrialRestrictions runs only after RefreshLicense, so it sees the license state that
        // was just refreshed.
        RunDiagnostics();
        RefreshLicense();
        ApplyTrialRestrictions();
        LoadPdfSettings();
        LoadCustomers();
        // With an empty customer list, FirstOrDefault leaves SelectedCustomer null.
        SelectedCustomer = Customers.FirstOrDefault();
        LoadPractice();
        RefreshCustomerAlerts();
        RebuildMasterRows();
        ResetFortuneOptions();
        RefreshToolLookup();
        // The welcome bubble is added before the sample reading is composed, so it is the first
        // chat message.
        ChatMessages.Add(new ChatBubble
        {
            IsUser = false,
            IsWelcome = true,
            Text = "こんにちは。このソフトの使い方や、断易の用語（納甲-世応-六親-六獣-用神-旺衰-旬空-月破-動変-応期など）についてお答えします。鑑定を実行すると、表示中の卦についてもご質問いただけます。\n例：「PDFの保存先を変えたい」「用神って何？」「旬空の見方は？」"
        });
        // The flag is cleared before ComposeInitialSample so that the sample reading is recomputed
        // normally.
        _suppressRecompute = false;
        ComposeInitialSample();
        // Routing happens after the sample exists, and SyncNavSelection then aligns the selected
        // nav item with the screen routing chose.
        RouteToStartScreen();
        SyncNavSelection();
    }

    /// <summary>
    /// As a public const, this value is copied into every assembly that reads it, so changing it
    /// means recompiling those callers.
    /// </summary>
    public const string TrialSampleName = "体験 太郎";
    const long SampleCoinSeed = 20261019L;

    /// <summary>
    /// IsTrial is checked first, so the trial name wins even in a premium build. TitleBarText skips
    /// the trial check, so a premium trial still shows the premium title.
    /// </summary>
    public override string ProductName => IsTrial ? "断易鑑定ソフト 体験版" : AppEdition.IsPremium ? "断易プロプレミアム鑑定ソフト" : "断易プロ鑑定ソフト";
    public bool IsPremiumEdition => AppEdition.IsPremium;
    public string TitleBarText => AppEdition.IsPremium ? "断易プロプレミアム鑑定ソフト" : "断易プロ鑑定ソフト";

    /// <summary>試用の顧客上限。</summary>
    public const int TrialCustomerLimit = 0;
}
