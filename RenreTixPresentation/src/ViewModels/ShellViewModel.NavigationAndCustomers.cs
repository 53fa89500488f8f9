/*
 * Drives the main window of a reading tool. It decides which screens, rule sets and question
 * purposes are offered in the trial or full edition, with extra screens when AppEdition.IsPremium,
 * and it keeps the menu selection in step with the current screen. ApplyTrialRestrictions is the
 * central rebuild step: it runs on every activation change and after the user-defined rule set is
 * saved. It refills NavItems, RuleSets and PurposeOptions, then corrects any selection that is no
 * longer offered. The user-defined profile in _userProfile is shared by the rule set list, the
 * selected-profile lookup and the save command. Customer commands call store operations
 * synchronously and mirror each result into Customers and GroupMembers. The assistant prompt and
 * the public-post hooks both read the last composed reading document.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Presentation.Models;
using RenreTix.Presentation.Navigation;
using RenreTix.Rulesets;
using FortuneKit.Application.Operations;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Presentation.Services;
using FortuneKit.Application.Customers;

namespace RenreTix.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    protected override PractitionerProfile DefaultProfile => DefaultBranding;
    protected override string DocumentsFolderName => "RenreTix";

    public string EditionTagline => !AppEdition.IsPremium
        ? "Professional Edition"
        : "Professional Premium Edition";

    public override string AssistantIntroText =>
        "アプリの使い方や、断易の用語、表示中の卦についてお答えします。回答はこのPC内のAIが生成し、外部送信はありません。占いの最終的な判断は鑑定結果（計算）が正です。";

    public override string AssistantInputPlaceholder =>
        "質問を入力（例：用神って何？／PDFの保存先を変えたい）";

    protected override bool AllowTrialUsage => true;
    /// <summary>
    /// The assistant is enabled only after activation, even though AllowTrialUsage lets the trial
    /// run.
    /// </summary>
    protected override bool IsAiEnabledForUser => IsActivated;

    public bool IsTrialEdition => IsTrial;
    public bool ShowBackup => !IsTrial;

    public string TrialNotice =>
        "体験版：サンプルの方・立卦日時（2026年10月19日 14時30分）・占的「自分の運勢」で、六爻盤と鑑定文の閲覧のみご利用いただけます。顧客管理・相性鑑定・PDF出力・予約売上・バックアップ・AIアシスタントは製品版の機能です。";

    /// <summary>体験版では立卦済みの見本表示のためロックする。</summary>
    public bool IsIntakeNameEditable => !IsTrial;
    /// <summary>
    /// Locked in the trial because the trial offers only a single purpose option, so there is
    /// nothing to choose.
    /// </summary>
    public bool IsPurposeEditable => !IsTrial;

    /// <summary>
    /// Premium screens are inserted between the PDF entry and the practice entry, so the menu order
    /// is always: common reading screens, then premium extras, then practice tools and settings.
    /// </summary>
    private static IReadOnlyList<RenreTix.Presentation.Navigation.NavItem> BuildEditionNavItems()
    {
        var items = new List<RenreTix.Presentation.Navigation.NavItem>
        {
            new(AppScreen.Dashboard, "ダッシュボード", ""),
            new(AppScreen.Customers, "顧客管理", ""),
            new(AppScreen.Intake, "鑑定実行（立卦）", ""),
            new(AppScreen.Chart, "六爻盤", ""),
            new(AppScreen.Details, "詳細（用神-旺衰-動変）", ""),
            new(AppScreen.Fortune, "運勢（年筮-月筮-日運）", ""),
            new(AppScreen.Comparison, "流派比較", ""),
            new(AppScreen.Compatibility, "相性鑑定", ""),
            new(AppScreen.Group, "グループ相性", ""),
            new(AppScreen.Editor, "鑑定文", ""),
            new(AppScreen.Pdf, "PDF出力", "")
        };

        if (AppEdition.IsPremium)
        {
            items.Add(new(AppScreen.ReportStudio, "鑑定書スタジオ", ""));
            items.Add(new(AppScreen.LibraryViewer, "解説文庫", ""));
            items.Add(new(AppScreen.LiveCockpit, "ライブ鑑定", ""));
            items.Add(new(AppScreen.MailReadingPack, "メール鑑定パック", ""));
            items.Add(new(AppScreen.PresentationMode, "プレゼンモード", ""));
        }

        items.AddRange(new[]
        {
            new RenreTix.Presentation.Navigation.NavItem(AppScreen.Practice, "実務（予約-売上）", ""),
            new(AppScreen.Takujitsu, "応期カレンダー（看板機能）", ""),
            new(AppScreen.Tools, "実務ツール", ""),
            new(AppScreen.RuleSetSettings, "流派設定", ""),
            new(AppScreen.Master, "用語辞典-用神表", ""),
            new(AppScreen.Ai, "AIアシスタント", ""),
            new(AppScreen.Settings, "設定", "")
        });
        return items;
    }

    public ObservableCollection<NavItem> NavItems { get; }

    public ObservableCollection<RuleSetViewItem> RuleSets { get; }

    public ObservableCollection<SchoolCompareRow> RuleSetComparisonRows { get; }

    /// <summary>
    /// This getter creates new NavItem instances on every read. The trial menu holds only the
    /// intake, chart, editor and settings screens.
    /// </summary>
    private static IReadOnlyList<NavItem> TrialNavItems => new[]
    {
        new NavItem(AppScreen.Intake, "鑑定実行（立卦）", ""),
        new NavItem(AppScreen.Chart, "六爻盤", ""),
        new NavItem(AppScreen.Editor, "鑑定文", ""),
        new NavItem(AppScreen.Settings, "設定", "")
    };

    /// <summary>
    /// The order of steps matters. Collections are rebuilt first, then selections that point into
    /// them are corrected, and only then are dependent rows and bindings refreshed. Example: if the
    /// full edition had MIDNIGHT_VARIANT selected and the app is now in trial, RuleSets holds only
    /// SEISHU_ZOSAN, so SelectedRuleSetId is reset to it.
    /// </summary>
    private void ApplyTrialRestrictions()
    {
        var trial = IsTrial;

        // Clearing and re-adding keeps the same ObservableCollection instance that the view is
        // bound to.
        NavItems.Clear();
        foreach (var item in trial ? TrialNavItems : EditionNavItems)
        {
            NavItems.Add(item);
        }

        // 流派: 製品版は全選択肢（ユーザー定義を含む）、体験版は卜筮正宗のみ。
        var available = trial
            ? new List<RulesetProfile> { RulesetProfilePresets.SeishuZosan }
            : new List<RulesetProfile>
            {
                RulesetProfilePresets.SeishuZosan,
                RulesetProfilePresets.MidnightVariant,
                _userProfile
            };

        RuleSets.Clear();
        foreach (var profile in available)
        {
            // The last argument is true only for the profile whose Id is USER_DEFINED.
            RuleSets.Add(new RuleSetViewItem(
                profile.Id, profile.DisplayName, RuleSetDescription(profile), profile.Id == "USER_DEFINED"));
        }

        // The Count check keeps RuleSets[0] from being read on an empty list. A selection that is
        // still offered is left as it is.
        if (RuleSets.Count > 0 && !RuleSets.Any(r => r.RuleSetId == SelectedRuleSetId))
        {
            SelectedRuleSetId = RuleSets[0].RuleSetId;
        }

        // 占的: 製品版は全種別、体験版は「自分の運勢」のみ。
        PurposeOptions = trial
            ? new[] { PurposeCatalog.LabelOf(Purpose.Fortune) }
            : PurposeCatalog.Labels;

        // Purposes follow the same rule: a label that is no longer offered falls back to the first
        // one, which in the trial is the self-fortune label.
        if (!PurposeOptions.Contains(SelectedPurposeLabel))
        {
            SelectedPurposeLabel = PurposeOptions[0];
        }

        if (trial)
        {
            // The trial forces a fixed sample subject and cast moment. IntakeUseNow is cleared so
            // the current time does not replace that moment.
            IntakeDisplayName = TrialSampleName;
            IntakeUseNow = false;
            IntakeCastDateText = TrialFixedMoment.ToString("yyyy/MM/dd");
            IntakeCastTimeText = TrialFixedMoment.ToString("HH:mm");
        }

        RebuildMasterRows();
        // These properties are computed from IsTrial and have no setters that would raise
        // notifications, so the notifications are raised here explicitly.
        OnPropertyChanged(nameof(IsTrialEdition));
        OnPropertyChanged(nameof(IsIntakeNameEditable));
        OnPropertyChanged(nameof(IsPurposeEditable));
        OnPropertyChanged(nameof(IsCastMomentEditable));
        OnPropertyChanged(nameof(ShowBackup));
        OnPropertyChanged(nameof(TrialNotice));
    }

    private static string RuleSetDescription(RulesetProfile profile)
    {
        // Only the two preset ids get their own text. Every other id, USER_DEFINED included, gets
        // the editable-settings description.
        return profile.Id switch
        {
            "SEISHU_ZOSAN" => "卜筮正宗＋増刪卜易に基づく標準。日界は23時（子初換日）、旺衰は旺・平・弱の3段表示（既定）。",
            "MIDNIGHT_VARIANT" => "標準と同じで、日の切替だけを0時にした変形。",
            _ => "日界-旺衰の表示段階-変爻の六親-卦身-進退神を編集できます（流派設定画面）。"
        };
    }

    /// <summary>
    /// Returns a default user-defined profile when the store is absent, when Load returns null and
    /// when Load throws, so callers always receive a non-null profile. The fallback arguments
    /// appear twice and must be changed together.
    /// </summary>
    private RulesetProfile SafeUserProfile()
    {
        try
        {
            return _userProfileStore?.Load()
                   ?? RulesetProfilePresets.UserDefined(
                       DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Three,
                       ChangedLinePalace.Primary, KakushinMode.Off, JinshinPairs.S1Eight);
        }
        catch
        {
            return RulesetProfilePresets.UserDefined(
                DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Three,
                ChangedLinePalace.Primary, KakushinMode.Off, JinshinPairs.S1Eight);
        }
    }

    /// <summary>
    /// Any id other than the two preset ids maps to _userProfile, so an unrecognised id behaves as
    /// the user-defined set.
    /// </summary>
    private RulesetProfile CurrentSelectedProfile() => SelectedRuleSetId switch
    {
        "SEISHU_ZOSAN" => RulesetProfilePresets.SeishuZosan,
        "MIDNIGHT_VARIANT" => RulesetProfilePresets.MidnightVariant,
        _ => _userProfile
    };

    public string SelectedRuleSetName => CurrentSelectedProfile().DisplayName;

    /// <summary>
    /// Turns each of the five axes of the profile into its display label for the editing fields.
    /// SaveUserRuleSet does the reverse with RuleSetAxisLabels.Parse over the same axes.
    /// </summary>
    private void LoadUserRuleSetFields(RulesetProfile p)
    {
        UserDay = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.Day, p.DayBoundary);
        UserWangShuai = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.WangShuai, p.WangShuaiLevels);
        UserChangedPalace = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.ChangedPalace, p.ChangedLinePalace);
        UserKakushin = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.Kakushin, p.Kakushin);
        UserJinshin = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.Jinshin, p.JinshinPairs);
    }

    [RelayCommand]
    private void SaveUserRuleSet()
    {
        // The in-memory profile is replaced before the save is attempted. If the save fails, the
        // new profile still stays in effect for this session, as the failure message says.
        _userProfile = RulesetProfilePresets.UserDefined(
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.Day, UserDay),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.WangShuai, UserWangShuai),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.ChangedPalace, UserChangedPalace),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.Kakushin, UserKakushin),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.Jinshin, UserJinshin));
        try
        {
            _userProfileStore?.Save(_userProfile);
            UserRuleSetStatus = "ユーザー定義流派を保存しました。";
        }
        catch (Exception ex)
        {
            UserRuleSetStatus = "ユーザー定義流派はこのセッションのみ有効です（保存に失敗: " + ex.Message + "）。";
        }

        // ApplyTrialRestrictions rebuilds RuleSets using the new _userProfile. The selection is
        // captured first and put back if it is still listed.
        var keep = SelectedRuleSetId;
        ApplyTrialRestrictions();
        if (RuleSets.Any(r => r.RuleSetId == keep))
        {
            SelectedRuleSetId = keep;
        }

        // ユーザー定義を使用中なら再計算
        if (SelectedRuleSetId == "USER_DEFINED")
        {
            // Rebuilds the master rows and recomputes the chart here only when the user-defined
            // set is active; a preset selection is unaffected by the edit.
            RebuildMasterRows();
            RecomputeChart();
        }
    }

    /// <summary>
    /// Any screen without a case here falls back to ProductName.
    /// </summary>
    public string CurrentScreenTitle => SelectedScreen switch
    {
        AppScreen.FirstRun => "初回起動-自動診断",
        AppScreen.Activation => "手動認証（オフライン認証）",
        AppScreen.Dashboard => "ダッシュボード",
        AppScreen.Customers => "顧客管理",
        AppScreen.Intake => "鑑定入力-鑑定実行（立卦）",
        AppScreen.Chart => "六爻盤（用神自動判定-旺衰）",
        AppScreen.Details => "詳細（用神体系-旺衰-空破暗動-動変-卦の形-六獣断）",
        AppScreen.Fortune => "運勢（年筮-月筮-日運）",
        AppScreen.Comparison => "流派比較鑑定",
        AppScreen.Compatibility => "相性鑑定",
        AppScreen.Group => "グループ相性",
        AppScreen.Editor => "鑑定文エディタ",
        AppScreen.Pdf => "PDF鑑定書作成",
        AppScreen.Practice => "実務（予約-売上管理）",
        AppScreen.Takujitsu => "応期カレンダー（60日の候補日）",
        AppScreen.Tools => "実務ツール（納甲早見-八宮表-旬空表-月建日辰）",
        AppScreen.RuleSetSettings => "流派設定",
        AppScreen.Master => "用語辞典-用神表-六親六獣",
        AppScreen.Ai => "AIアシスタント（使い方-用語の案内）",
        AppScreen.Settings => "設定-バックアップ-ライセンス",
        AppScreen.ReportStudio => "鑑定書スタジオ",
        AppScreen.LibraryViewer => "解説文庫ビューア",
        AppScreen.LiveCockpit => "ライブ鑑定コックピット",
        AppScreen.MailReadingPack => "メール鑑定パック",
        AppScreen.PresentationMode => "プレゼンモード",
        _ => ProductName
    };

    private void SyncNavSelection()
    {
        // The first-run and activation screens have no menu entry, so the menu highlights the
        // start screen instead: intake in the trial, the dashboard otherwise.
        var startFallback = IsTrial ? AppScreen.Intake : AppScreen.Dashboard;
        var target = SelectedScreen is AppScreen.FirstRun or AppScreen.Activation ? startFallback : SelectedScreen;
        // The flag stays set only while this assignment runs and is reset in finally even if the
        // assignment throws. It marks the selection change as coming from this method.
        _isSyncingNav = true;
        try
        {
            // Lookup falls back to the start screen and then to the first item. It gives null only
            // when NavItems is empty.
            SelectedNavItem = NavItems.FirstOrDefault(n => n.Screen == target)
                              ?? NavItems.FirstOrDefault(n => n.Screen == startFallback)
                              ?? NavItems.FirstOrDefault();
        }
        finally
        {
            _isSyncingNav = false;
        }
    }

    [RelayCommand]
    private void Navigate(AppScreen screen)
    {
        SelectedScreen = screen;
    }

    protected override void NavigateToActivation() => SelectedScreen = AppScreen.Activation;
    /// <summary>
    /// Trial users land on the intake screen because the dashboard is not in their menu.
    /// </summary>
    protected override void NavigateToDashboard() => SelectedScreen = IsTrial ? AppScreen.Intake : AppScreen.Dashboard;
    protected override void NavigateToDiagnostics() => SelectedScreen = AppScreen.FirstRun;

    protected override void OnActivationStateChanged()
    {
        // Restrictions are applied on every activation change. The refresh calls below run only
        // outside the trial.
        ApplyTrialRestrictions();

        if (IsTrial)
        {
            return;
        }

        RefreshFortune();
        RebuildRuleSetComparison();
        RefreshYongCycle();
        RefreshLiveCockpit();
    }

    protected override string BuildAssistantSystemPrompt(string question)
    {
        // The prompt is built in this order: the fixed role and its limits, then a glossary
        // excerpt chosen by the question, then the summary of the shown hexagram, which is added
        // only when a document exists.
        var builder = new StringBuilder();
        builder.AppendLine("あなたは断易プロ鑑定ソフトの使い方案内-用語解説アシスタントです。");
        builder.AppendLine("回答はこのソフトの機能、断易の用語、以下に示す現在表示中の卦の情報のみを根拠にしてください。");
        builder.AppendLine("価格-医療-法律-投資等の専門判断や、未来・成果の断定は行わず、必要な場合はその旨を案内してください。");
        builder.AppendLine();
        builder.AppendLine("【用語辞典（抜粋）】");
        foreach (var row in SelectRelevantGlossary(question))
        {
            builder.AppendLine($"- {row.Term}: {row.Meaning}");
        }

        if (_lastDocument is not null)
        {
            builder.AppendLine();
            builder.AppendLine("【表示中の卦（根拠情報）】");
            builder.AppendLine(_lastDocument.AiSummary);
        }

        return builder.ToString();
    }

    /// <summary>問いの語に関連する用語を優先（該当なしなら先頭8語）。アシスタントへの用語注入用。</summary>
    private IReadOnlyList<GlossaryRow> SelectRelevantGlossary(string question)
    {
        // A term counts as a match when it appears anywhere in the question as a substring.
        // Example: a question naming two glossary terms injects just those two rows; a question
        // naming none injects the first eight rows.
        var hits = GlossaryAll.Where(g => question.Contains(g.Term)).ToList();
        return hits.Count > 0 ? hits : GlossaryAll.Take(8).ToList();
    }

    protected override string? BuildSocialPostTopicSummary()
    {
        // Returns null when no reading has been composed yet.
        return _lastDocument is null ? null : _readingComposer.BuildSocialPostTopicSummary(_lastDocument);
    }

    /// <summary>公開文に出してはならない非公開文字列（鑑定対象者の氏名・占的の質問文など）。</summary>
    protected override IReadOnlyList<string>? SocialPostForbiddenTerms
    {
        get
        {
            // Collects up to three terms: the subject's name, the selected customer's name, and
            // the question text if it has at least two characters. Exact duplicates are skipped,
            // and an empty result is returned as null rather than as an empty list.
            var terms = new List<string>();
            var subjectName = _lastDocument?.Subject.DisplayName;
            if (!string.IsNullOrWhiteSpace(subjectName))
            {
                terms.Add(subjectName);
            }

            var customerName = SelectedCustomer?.DisplayName;
            if (!string.IsNullOrWhiteSpace(customerName) && !terms.Contains(customerName))
            {
                terms.Add(customerName);
            }

            var question = _lastDocument?.Subject.Question;
            if (!string.IsNullOrWhiteSpace(question) && question.Length >= 2 && !terms.Contains(question))
            {
                terms.Add(question);
            }

            return terms.Count > 0 ? terms : null;
        }
    }

    /// <summary>
    /// Serves as the CanExecute check of DeleteSelectedCustomerCommand.
    /// </summary>
    public bool CanDeleteSelectedCustomer => SelectedCustomer is not null;

    private void LoadCustomers()
    {
        try
        {
            // The store is initialised before the search and both calls block on their tasks. Both
            // lists are then refilled in the same loop so each customer appears once in Customers
            // and once, wrapped, in GroupMembers.
            _initializeCustomerStore.ExecuteAsync().GetAwaiter().GetResult();

            Customers.Clear();
            GroupMembers.Clear();
            var rows = _searchCustomers.ExecuteAsync(new CustomerSearchQuery("", 100, 0)).GetAwaiter().GetResult();
            foreach (var row in rows)
            {
                var item = new CustomerListItem(
                    row.CustomerId,
                    row.DisplayName,
                    row.Kana,
                    row.BirthDate,
                    row.BirthTime,
                    GenderLabel(row.Gender),
                    string.IsNullOrWhiteSpace(row.LastReadingTheme) ? "未実行" : row.LastReadingTheme!);
                Customers.Add(item);
                GroupMembers.Add(new SelectableMember(item));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "顧客一覧を読み込めませんでした: " + ex.Message;
        }
    }

    [RelayCommand]
    private void CreateCustomer()
    {
        // The trial check comes first, so in the trial even a valid name is not saved.
        if (IsTrial)
        {
            StatusMessage = "顧客登録は製品版の機能です。ライセンス認証でご利用いただけます（設定→ライセンス）。";
            return;
        }

        if (string.IsNullOrWhiteSpace(NewCustomerDisplayName))
        {
            StatusMessage = "氏名を入力してください。";
            return;
        }

        var gender = ParseGenderLabel(NewCustomerGenderText);
        // The item gets a time-based id of the form C-HHmmssfff, for example C-143005123 at
        // 14:30:05.123. It keeps that id if saving fails and takes the store's id through the
        // with-expression if saving succeeds.
        var item = new CustomerListItem(
            $"C-{DateTime.Now:HHmmssfff}",
            NewCustomerDisplayName.Trim(),
            NewCustomerKana.Trim(),
            PlaceholderBirthDate,
            null,
            GenderLabel(gender),
            "未実行");

        var persisted = false;
        try
        {
            var result = _createCustomer.ExecuteAsync(new CreateCustomerRequest(
                NewCustomerDisplayName.Trim(),
                NewCustomerKana.Trim(),
                PlaceholderBirthDate,
                null,
                gender,
                "",
                NewCustomerMemo.Trim())).GetAwaiter().GetResult();
            item = item with { CustomerId = result.CustomerId };
            persisted = true;
        }
        catch (Exception ex)
        {
            persisted = false;
            StatusMessage = $"DB保存に失敗したため一覧のみへ追加しました: {ex.Message}";
        }

        // The item is inserted at the top of both lists whether or not saving succeeded. On
        // failure the earlier message stays, because the success message is set only when
        // persisted is true.
        Customers.Insert(0, item);
        GroupMembers.Insert(0, new SelectableMember(item));
        SelectedCustomer = item;
        NewCustomerDisplayName = "";
        NewCustomerKana = "";
        NewCustomerMemo = "";
        if (persisted)
        {
            StatusMessage = $"顧客「{item.DisplayName}」を登録しました。";
        }
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer()
    {
        var target = SelectedCustomer;
        if (target is null)
        {
            return;
        }

        // Nothing changes unless the user confirms. The message warns that the customer's reading
        // history is deleted too and cannot be restored.
        if (!_confirmationDialog.Confirm(
                "顧客の削除",
                $"顧客「{target.DisplayName}」を削除します。この顧客の鑑定履歴もすべて削除され、元に戻せません。\n\n" +
                "削除してよろしいですか？"))
        {
            return;
        }

        try
        {
            _deleteCustomer.ExecuteAsync(target.CustomerId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            StatusMessage = $"顧客の削除に失敗しました: {ex.Message}";
            // When the store delete fails, the lists and the selection are left untouched.
            return;
        }

        Customers.Remove(target);
        // The group entry is found by customer id, since it wraps the list item.
        var member = GroupMembers.FirstOrDefault(m => m.Customer.CustomerId == target.CustomerId);
        if (member is not null)
        {
            GroupMembers.Remove(member);
        }

        // Selects the first remaining customer, or null when none are left.
        SelectedCustomer = Customers.FirstOrDefault();
        StatusMessage = $"顧客「{target.DisplayName}」を削除しました。";
    }
}
