/*
 * Reacts to property changes on the main screen. Each generated change hook raises notifications
 * for dependent properties, recomputes the reading chart, or refreshes the lookup, fortune and
 * history views. Screen changes go through a guard that sends locked sessions to activation and
 * sends trial or disallowed screens to a fallback screen. Nav list selection and SelectedScreen
 * are kept in step through a sync flag. Choosing a client copies name and gender into the intake
 * and then recomputes once. The palace table is built on first use and filtered by substring.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using FortuneKit.Presentation.ViewModels;
using RenreTix.Presentation.Navigation;
using RenreTix.Presentation.Models;

namespace RenreTix.Presentation.ViewModels;

/// <summary>
/// 断易プロ：鑑定 UI の MVVM 親 ViewModel（FortuneKit.Presentation 経由）。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    private static readonly FortuneKit.Application.Operations.PractitionerProfile DefaultBranding = new(
        Brand: "断易プロ鑑定",
        ContactLine: "",
        LicenseLine: "",
        AccentColorHex: "#1F2A30",
        SealText: "断",
        Disclaimer: "本鑑定は伝統技法に基づく参考情報であり、医療・法律・投資等の専門判断の代替ではありません。");

    private static readonly DateOnly PlaceholderBirthDate = new(1990, 1, 1);
    private static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);
    private static readonly Regex Digit = new("[0-9]", RegexOptions.Compiled);
    public static readonly DateTime TrialFixedMoment = new(2026, 10, 19, 14, 30, 0);

    /// <summary>
    /// The new rule set's name is announced and its master rows are rebuilt before the chart and
    /// tool lookup are recomputed.
    /// </summary>
    partial void OnSelectedRuleSetIdChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedRuleSetName));
        RebuildMasterRows();
        RecomputeChart();
        RefreshToolLookup();
    }

    partial void OnSelectedScreenChanged(AppScreen value)
    {
        // A locked session can only show activation. The reassignment re-enters this hook, which
        // then passes because the value is Activation.
        if (IsLocked && value != AppScreen.Activation)
        {
            SelectedScreen = AppScreen.Activation;
            return;
        }

        // Screens outside the policy, and premium-only screens during a trial, fall back to Chart
        // in a trial and Intake otherwise. The reassignment re-enters this hook and is checked
        // again.
        if (!AppScreenPolicy.IsAllowed(value)
            || (IsTrial && AppScreenPolicy.PremiumOnlyScreens.Contains(value)))
        {
            SelectedScreen = IsTrial ? AppScreen.Chart : AppScreen.Intake;
            return;
        }

        // Only an accepted screen updates the title and the nav highlight.
        OnPropertyChanged(nameof(CurrentScreenTitle));
        SyncNavSelection();
    }

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // Selection changes made while _isSyncingNav is set are not fed back into SelectedScreen.
        // A cleared selection is ignored.
        if (_isSyncingNav || value is null)
        {
            return;
        }

        SelectedScreen = value.Screen;
    }
    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        OnPropertyChanged(nameof(CanDeleteSelectedCustomer));
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();
        // Trial sessions keep their intake fields. Otherwise the name and gender are copied with
        // _suppressRecompute set, and the finally clears the flag even if a setter throws before
        // the single recompute below.
        if (value is not null && !IsTrial)
        {
            _suppressRecompute = true;
            try
            {
                IntakeDisplayName = value.DisplayName;
                IntakeGenderText = value.GenderLabel;
            }
            finally
            {
                _suppressRecompute = false;
            }

            RecomputeChart();
        }

        // History refreshes on every selection change, including a cleared selection and trial
        // sessions.
        RefreshReadingHistory();
    }

    partial void OnFortuneTargetDateTextChanged(string value) => RefreshFortune();

    partial void OnIntakeDisplayNameChanged(string value) => RecomputeChart();
    partial void OnIntakeGenderTextChanged(string value) => RecomputeChart();
    partial void OnIntakeQuestionChanged(string value) => RecomputeChart();
    partial void OnSelectedPurposeLabelChanged(string value)
    {
        OnPropertyChanged(nameof(PurposeHint));
        RecomputeChart();
    }

    partial void OnSelectedCastMethodLabelChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedCastMethod));
        OnPropertyChanged(nameof(CastMethodHint));
        OnPropertyChanged(nameof(UsesManualInput));
        OnPropertyChanged(nameof(UsesCoinInput));
        RecomputeChart();
    }

    /// <summary>
    /// Toggling use-now only changes whether the cast moment is editable. It does not recompute the
    /// chart.
    /// </summary>
    partial void OnIntakeUseNowChanged(bool value)
        => OnPropertyChanged(nameof(IsCastMomentEditable));
    partial void OnIntakeCastDateTextChanged(string value) => RecomputeChart();
    partial void OnIntakeCastTimeTextChanged(string value) => RecomputeChart();
    partial void OnManualLinesTextChanged(string value) => RecomputeChart();
    partial void OnYongCycleSvgChanged(string value) => OnPropertyChanged(nameof(HasYongCycle));
    partial void OnSelectedTimingCellChanged(TimingDayCell? value)
        => OnPropertyChanged(nameof(SelectedTimingDetail));

    partial void OnLookupDateTextChanged(string value) => RefreshToolLookup();
    partial void OnLookupTimeTextChanged(string value) => RefreshToolLookup();

    partial void OnPalaceFilterChanged(string value)
    {
        // The full list is built from _masters on first use and cached. A null, empty or blank
        // filter shows every row. Otherwise the trimmed text must occur, case-sensitively, in the
        // name, palace, generation or special column.
        _palaceAll ??= MasterCatalog.BuildPalaceRows(_masters);
        var f = (value ?? "").Trim();
        PalaceRows = f.Length == 0
            ? _palaceAll
            : _palaceAll
                .Where(r => r.Name.Contains(f) || r.Palace.Contains(f) || r.Generation.Contains(f) || r.Special.Contains(f))
                .ToList();
    }

    /// <summary>
    /// Glossary filtering is delegated to MasterCatalog over the full GlossaryAll list.
    /// </summary>
    partial void OnGlossaryFilterChanged(string value)
        => GlossaryRows = MasterCatalog.FilterGlossary(GlossaryAll, value);
}
