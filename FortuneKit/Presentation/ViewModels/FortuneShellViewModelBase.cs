/*
 * Holds the state that every app shell shares: license flags, diagnostics lines, chat bubbles, the
 * PDF folder and theme, and the practitioner profile. License changes reach the view only through
 * NotifyLicenseState, which either the IsActivated setter or RefreshLicense calls. Both AI
 * features check IsAiEnabledForUser before calling their use cases, and report refusals as text
 * instead of throwing. Commands generated by [RelayCommand] report their outcome through
 * StatusMessage, SocialPostStatus or ChatMessages. Derived classes supply navigation, names and
 * prompts through the abstract and virtual members.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.Pdf;
using FortuneKit.Presentation.Models;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;

namespace FortuneKit.Presentation.ViewModels;

/// <summary>
/// アプリのシェルの共通部分：ライセンスの状態と認証、初回診断と起動時の画面、AIアシスタントとSNS投稿、
/// PDFの保存先とデザインテーマ、バックアップ、鑑定者の表記。
/// コンストラクタはサービスを受け取るだけで、読み込み（RunDiagnostics・RefreshLicense・LoadPdfSettings・
/// LoadBranding・RouteToStartScreen）は派生クラスが自分の準備の済んだ順に呼ぶ。
/// </summary>
public abstract partial class FortuneShellViewModelBase : ObservableObject
{
    /// <summary>手動認証の要求コードに入れる製品コード（App の --license-request と同じ）。</summary>
    private const string LicenseProductCode = "PRO-LICENSE";

    private readonly RunFirstDiagnosticsUseCase _runDiagnostics;
    private readonly GetStartupRouteUseCase _getStartupRoute;
    private readonly CreateManualActivationRequestUseCase _createActivationRequest;
    private readonly GetLicenseStatusUseCase _getLicenseStatus;
    private readonly ActivateLicenseUseCase _activateLicense;
    private readonly AskAiAssistantUseCase _askAiAssistant;
    private readonly CreateBackupUseCase _createBackup;
    private readonly IPractitionerProfileStore _profileStore;
    /// <summary>
    /// May be null; in that case GenerateSocialPostAsync reports the feature as unavailable and
    /// never calls into it.
    /// </summary>
    private readonly GenerateSocialPostUseCase? _generateSocialPost;
    /// <summary>
    /// Stays null until LoadBranding runs; CurrentProfile then falls back to DefaultProfile.
    /// </summary>
    private PractitionerProfile? _profile;
    /// <summary>
    /// Backing field for IsActivated. RefreshLicense writes it directly so that reloading does not
    /// trigger OnActivationStateChanged.
    /// </summary>
    private bool _isActivated;
    /// <summary>
    /// Caches the request code, so the use case runs once, on the first read of
    /// ActivationRequestCode.
    /// </summary>
    private string? _activationRequestCode;

    protected FortuneShellViewModelBase(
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
        GenerateSocialPostUseCase? generateSocialPost)
    {
        _runDiagnostics = runDiagnostics;
        _getStartupRoute = getStartupRoute;
        AppState = appState;
        _createActivationRequest = createManualActivation;
        _getLicenseStatus = getLicenseStatus;
        _activateLicense = activateLicense;
        SaveLocationPicker = saveLocationPicker;
        _askAiAssistant = askAiAssistant;
        _createBackup = createBackup;
        _profileStore = profileStore;
        _generateSocialPost = generateSocialPost;
    }

    // ------------------------------------------------------------ 派生クラスが決めること
    public abstract string ProductName { get; }
    protected abstract PractitionerProfile DefaultProfile { get; }
    /// <summary>マイドキュメント配下の既定の PDF 保存フォルダ名。</summary>
    protected abstract string DocumentsFolderName { get; }
    public virtual string AssistantIntroText => "";
    public virtual string AssistantInputPlaceholder => "";
    /// <summary>未認証でも体験版として使わせるか。false なら未認証はロック。</summary>
    protected virtual bool AllowTrialUsage => false;
    /// <summary>
    /// By default this follows IsActivated, so trial and locked users get the fixed product-only
    /// replies in chat and in the social post feature.
    /// </summary>
    protected virtual bool IsAiEnabledForUser => IsActivated;
    protected virtual IReadOnlyList<string> SocialPostHashtagSeeds { get; } = Array.Empty<string>();
    /// <summary>
    /// A null list means no forbidden terms are passed to the social post use case.
    /// </summary>
    protected virtual IReadOnlyList<string>? SocialPostForbiddenTerms => null;
    protected abstract void NavigateToActivation();
    protected abstract void NavigateToDashboard();
    protected abstract void NavigateToDiagnostics();
    /// <summary>認証の状態が変わった直後に呼ばれる（メニューや機能制限の組み直し）。</summary>
    protected virtual void OnActivationStateChanged() { }
    protected virtual void OnDesignThemeChanged() { }
    /// <summary>
    /// The default ignores the question and returns AssistantIntroText, which is itself empty
    /// unless overridden.
    /// </summary>
    protected virtual string BuildAssistantSystemPrompt(string question) => AssistantIntroText;
    /// <summary>SNS投稿の題材（表示中の鑑定の要約）。無ければ null。</summary>
    protected virtual string? BuildSocialPostTopicSummary() => null;

    protected IAppStateStore AppState { get; }
    protected ISaveLocationPicker SaveLocationPicker { get; }

    /// <summary>
    /// The toolkit generates the public StatusMessage property from this field; the license, backup
    /// and activation paths all report through it.
    /// </summary>
    [ObservableProperty] private string? _statusMessage;

    // ------------------------------------------------------------ ライセンス
    /// <summary>認証済みか。設定するとすぐに OnActivationStateChanged が走る。</summary>
    public bool IsActivated
    {
        get => _isActivated;
        set
        {
            // SetProperty returns false when the value is unchanged, so setting the same value
            // raises no notices and does not rerun OnActivationStateChanged.
            if (SetProperty(ref _isActivated, value))
            {
                NotifyLicenseState();
                OnActivationStateChanged();
            }
        }
    }

    /// <summary>
    /// IsTrial and IsLocked are never both true, and both are false once activated. For example,
    /// with no activation and AllowTrialUsage false, IsLocked is true and LicenseState reads 未認証.
    /// </summary>
    public bool IsTrial => !IsActivated && AllowTrialUsage;
    public bool IsLocked => !IsActivated && !AllowTrialUsage;
    public string LicenseState => IsActivated ? "製品版（認証済み）" : IsTrial ? "体験版" : "未認証";
    [ObservableProperty] private string _licenseDetail = "";
    [ObservableProperty] private string _activationKeyInput = "";

    /// <summary>この端末の手動認証の要求コード（発行元へ送る）。</summary>
    public string ActivationRequestCode => _activationRequestCode ??= _createActivationRequest.Execute(
        LicenseProductCode, Environment.MachineName + "|" + Environment.UserName).RequestCode;

    /// <summary>保存済みのトークンから認証の状態を読み直す（OnActivationStateChanged は呼ばない）。</summary>
    protected void RefreshLicense()
    {
        var status = _getLicenseStatus.Execute();
        // Bypasses the setter so that OnActivationStateChanged does not run, then raises the
        // IsActivated change by hand.
        _isActivated = status.IsActivated;
        LicenseDetail = status.Detail;
        // Raised even when the value did not change, so bindings always re-read the state after a
        // refresh.
        OnPropertyChanged(nameof(IsActivated));
        NotifyLicenseState();
    }

    /// <summary>
    /// Generates ActivateLicenseCommand for the view to bind.
    /// </summary>
    [RelayCommand]
    private void ActivateLicense()
    {
        // A null input counts as empty, so null and whitespace-only input stop here with a prompt
        // and never reach the use case.
        var input = (ActivationKeyInput ?? "").Trim();
        if (input.Length == 0)
        {
            StatusMessage = "ライセンストークン（またはトークンのファイル）を入力してください。";
            return;
        }

        var result = _activateLicense.Execute(input);
        // Detail is shown whether or not activation succeeded, so a failure reason stays visible
        // in LicenseDetail.
        LicenseDetail = result.Detail;
        if (!result.IsActivated)
        {
            StatusMessage = "認証できませんでした: " + result.Detail;
            return;
        }

        // Uses the setter so OnActivationStateChanged runs. If the app was already activated,
        // SetProperty sees no change and that hook is skipped.
        IsActivated = true;
        StatusMessage = "ライセンスを認証しました: " + result.Detail;
    }

    private void NotifyLicenseState()
    {
        OnPropertyChanged(nameof(IsTrial));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(LicenseState));
        // ProductName is re-announced with the license fields, so bindings re-read it on every
        // license change.
        OnPropertyChanged(nameof(ProductName));
    }

    // ------------------------------------------------------------ 初回診断と起動時の画面
    public ObservableCollection<string> DiagnosticsLines { get; } = new();
    [ObservableProperty] private string _recommendedAiMode = "";

    protected void RunDiagnostics()
    {
        var report = _runDiagnostics.Execute();
        // Clears the list first so that a second run replaces the lines instead of appending to
        // them.
        DiagnosticsLines.Clear();
        foreach (var line in report.Lines) DiagnosticsLines.Add(line);
        RecommendedAiMode = report.RecommendedAiMode;
    }

    protected void RouteToStartScreen()
    {
        // The route depends on whether trial use is allowed. Any route other than Diagnostics or
        // Activation goes to the dashboard.
        switch (_getStartupRoute.Execute(AllowTrialUsage))
        {
            case StartupRoute.Diagnostics: NavigateToDiagnostics(); break;
            case StartupRoute.Activation: NavigateToActivation(); break;
            default: NavigateToDashboard(); break;
        }
    }

    // ------------------------------------------------------------ AIアシスタント・SNS投稿
    public ObservableCollection<ChatBubble> ChatMessages { get; } = new();
    [ObservableProperty] private string _chatInput = "";
    [ObservableProperty] private string? _socialPostDraftText;
    [ObservableProperty] private string _socialPostStatus = "";

    /// <summary>
    /// The toolkit drops the Async suffix, so the view binds SendChatCommand.
    /// </summary>
    [RelayCommand]
    private async Task SendChatAsync()
    {
        var question = (ChatInput ?? "").Trim();
        // Empty input adds no bubble and leaves ChatInput as it was.
        if (question.Length == 0) return;
        // これまでのやり取り（挨拶を除く）を文脈として渡す。
        var history = ChatMessages.Where(m => !m.IsWelcome).Select(m => new LocalAiChatTurn(m.IsUser, m.Text)).ToList();
        ChatMessages.Add(new ChatBubble { IsUser = true, Text = question });
        ChatInput = "";
        // When the AI is not enabled, the user's bubble stays and a fixed notice answers it with
        // no call to the assistant.
        if (!IsAiEnabledForUser)
        {
            ChatMessages.Add(new ChatBubble { Text = "AIアシスタントは製品版の機能です。ライセンス認証でご利用いただけます。" });
            return;
        }

        // The question goes both to the use case and to BuildAssistantSystemPrompt, so an override
        // can shape the prompt for each question.
        var answer = await _askAiAssistant.ExecuteAsync(question, BuildAssistantSystemPrompt(question), history);
        ChatMessages.Add(new ChatBubble { Text = answer });
    }

    [RelayCommand]
    private async Task GenerateSocialPostAsync()
    {
        if (_generateSocialPost is null || !IsAiEnabledForUser)
        {
            SocialPostStatus = "SNS投稿文の作成は製品版の機能です。";
            return;
        }

        var topic = BuildSocialPostTopicSummary();
        // With no summary of a displayed reading there is nothing to post about, so no draft is
        // requested.
        if (string.IsNullOrWhiteSpace(topic))
        {
            SocialPostStatus = "鑑定を実行してから投稿文を作成してください。";
            return;
        }

        var draft = await _generateSocialPost.ExecuteAsync(topic, SocialPostHashtagSeeds, SocialPostForbiddenTerms);
        SocialPostDraftText = draft.Text;
        // The status shows the draft's Mode string from the use case.
        SocialPostStatus = draft.Mode;
    }

    // ------------------------------------------------------------ PDF の保存先とデザイン
    [ObservableProperty] private string _pdfSaveFolder = "";
    [ObservableProperty] private bool _askPdfLocationEachTime;
    [ObservableProperty] private string _pdfStatusMessage = "";

    /// <summary>保存先。未設定ならマイドキュメント配下の既定フォルダ。</summary>
    public string PdfSaveFolderDisplay => string.IsNullOrWhiteSpace(PdfSaveFolder) ? DefaultPdfFolder : PdfSaveFolder;

    /// <summary>
    /// Recomputed on each read. For example, a DocumentsFolderName of Reports gives the Reports
    /// folder under My Documents.
    /// </summary>
    private string DefaultPdfFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DocumentsFolderName);

    /// <summary>
    /// Keeps PdfSaveFolderDisplay in step, because it is derived from PdfSaveFolder.
    /// </summary>
    partial void OnPdfSaveFolderChanged(string value) => OnPropertyChanged(nameof(PdfSaveFolderDisplay));

    /// <summary>前回 PDF を保存したフォルダを読み込む。</summary>
    protected void LoadPdfSettings() => PdfSaveFolder = AppState.LastPdfFolder ?? "";

    [RelayCommand]
    private void ChoosePdfFolder()
    {
        // The picker starts from the folder currently shown. A cancel returns null and leaves both
        // the field and the stored folder unchanged.
        var picked = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", PdfSaveFolderDisplay);
        if (picked is null) return;
        PdfSaveFolder = picked;
        // The choice is also saved, so LoadPdfSettings picks it up on the next start.
        AppState.SetLastPdfFolder(picked);
    }

    /// <summary>
    /// Built once per instance from ReportDesignThemes.All, which holds only Classic, so the list
    /// has one entry.
    /// </summary>
    public IReadOnlyList<ReportDesignThemeInfo> DesignThemeOptions { get; } =
        ReportDesignThemes.All.Select(t => new ReportDesignThemeInfo(t.Id, t.DisplayName)).ToList();

    /// <summary>
    /// Null means no theme has been chosen; ReportDesignThemes.Resolve maps null or an unknown id
    /// to Classic.
    /// </summary>
    [ObservableProperty] private string? _selectedDesignThemeId;

    partial void OnSelectedDesignThemeIdChanged(string? value) => OnDesignThemeChanged();

    // ------------------------------------------------------------ バックアップ
    [RelayCommand]
    private void CreateBackup()
    {
        // Starts from the PDF folder shown, because backups have no folder setting of their own.
        var folder = SaveLocationPicker.PickFolder("バックアップの保存先を選択", PdfSaveFolderDisplay);
        if (folder is null) return;
        try
        {
            // The name is stamped with the local time down to the second, so two backups made in
            // the same second get the same path.
            var result = _createBackup.Execute(Path.Combine(folder, $"backup_{DateTime.Now:yyyyMMdd_HHmmss}.bak"));
            StatusMessage = "バックアップを作成しました: " + result.OutputPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "バックアップを作成できませんでした: " + ex.Message;
        }
    }

    // ------------------------------------------------------------ 鑑定者の表記
    protected void LoadBranding() => _profile = _profileStore.Load();

    /// <summary>
    /// Falls back to DefaultProfile both before LoadBranding runs and if the store returns null.
    /// </summary>
    protected PractitionerProfile CurrentProfile() => _profile ?? DefaultProfile;
}
