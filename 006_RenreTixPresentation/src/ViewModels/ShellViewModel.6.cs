/*
 * Holds the screen state a view binds to: client intake fields, chart and fortune outputs as SVG
 * markup or text, export statuses and preview flags. Each partial property is completed by the
 * CommunityToolkit.Mvvm source generator, which stores the value and raises change notifications
 * only when a set actually changes it, so bindings refresh without hand-written setters.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreTix.Presentation.Models;
using FortuneKit.Presentation.ViewModels;

namespace RenreTix.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// For each property like this one, the generator also emits OnNewAppointmentThemeChanging and
    /// OnNewAppointmentThemeChanged partial method hooks, so logic that must run on set belongs
    /// there, not in the property.
    /// </summary>
    [ObservableProperty]
    public partial string NewAppointmentTheme { get; set; }

    [ObservableProperty]
    public partial string RevenueSummaryText { get; set; }

    [ObservableProperty]
    public partial FortuneDayItem DayFortune { get; set; }

    [ObservableProperty]
    public partial string FortuneTargetDateText { get; set; }

    [ObservableProperty]
    public partial string FortuneStatus { get; set; }

    [ObservableProperty]
    public partial string FortuneYearSvg { get; set; }

    /// <summary>
    /// Declared nullable, unlike most strings here, so null is a valid value that bound views must
    /// handle.
    /// </summary>
    [ObservableProperty]
    public partial string? OfficeTextExportStatus { get; set; }

    [ObservableProperty]
    public partial string IcsFromDateText { get; set; }

    [ObservableProperty]
    public partial string IcsDaysText { get; set; }

    [ObservableProperty]
    public partial string? IcsExportStatus { get; set; }

    [ObservableProperty]
    public partial string IntakeDisplayName { get; set; }

    [ObservableProperty]
    public partial string IntakeGenderText { get; set; }

    [ObservableProperty]
    public partial string IntakeQuestion { get; set; }

    [ObservableProperty]
    public partial string SelectedPurposeLabel { get; set; }

    /// <summary>
    /// A notification fires only when a different list is assigned, and the read-only interface
    /// gives no way to change its items in place.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> PurposeOptions { get; set; }

    [ObservableProperty]
    public partial string SelectedCastMethodLabel { get; set; }

    [ObservableProperty]
    public partial bool IntakeUseNow { get; set; }

    [ObservableProperty]
    public partial string IntakeCastDateText { get; set; }

    [ObservableProperty]
    public partial string IntakeCastTimeText { get; set; }

    [ObservableProperty]
    public partial string ManualLinesText { get; set; }

    [ObservableProperty]
    public partial string CoinSeedText { get; set; }

    [ObservableProperty]
    public partial ChartPresenter Presenter { get; set; }

    [ObservableProperty]
    public partial string PreviewText { get; set; }

    [ObservableProperty]
    public partial string ReadingEditorText { get; set; }

    [ObservableProperty]
    public partial string BoardSvg { get; set; }

    [ObservableProperty]
    public partial string YongCycleSvg { get; set; }

    [ObservableProperty]
    public partial string GaugeSvg { get; set; }

    [ObservableProperty]
    public partial string TimingSvg { get; set; }

    [ObservableProperty]
    public partial string CastSummary { get; set; }

    /// <summary>
    /// Null means no timing day cell is selected.
    /// </summary>
    [ObservableProperty]
    public partial TimingDayCell? SelectedTimingCell { get; set; }

    /// <summary>
    /// The notification is sent only when the flag flips, so setting true twice raises a single
    /// change event.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPreviewBusy { get; set; }

    [ObservableProperty]
    public partial string PreviewStatus { get; set; }

    [ObservableProperty]
    public partial string LookupDateText { get; set; }
}
