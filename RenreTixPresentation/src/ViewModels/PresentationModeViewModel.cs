/*
 * Turns a reading document into display rows for presentation mode and runs a session stopwatch
 * beside it. SetDocument records the customer and resets the stopwatch when the customer changes.
 * It keeps the document only in the premium edition, then rebuilds every collection and summary
 * line through RefreshData. The timer commands share one Stopwatch, and ElapsedLabel only advances
 * when Tick is called.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Presentation.Navigation;

namespace RenreTix.Presentation.ViewModels;

public sealed partial class PresentationModeViewModel : ObservableObject
{
    /// <summary>
    /// Kept even when the document is dropped outside the premium edition, so the timer resets only
    /// on a real change of customer.
    /// </summary>
    private string _customerId = "";
    private BramerelReadingDocument? _document;
    private readonly Stopwatch _stopwatch = new();

    [ObservableProperty]
    private bool _hasChart;

    [ObservableProperty]
    private string _customerName = "";

    [ObservableProperty]
    private PresentationTheme _selectedTheme;

    [ObservableProperty]
    private string _subjectLine = "";

    [ObservableProperty]
    private string _hexagramLine = "";

    [ObservableProperty]
    private string _yongLine = "";

    [ObservableProperty]
    private string _calendarLine = "";

    [ObservableProperty]
    private bool _isTimerRunning;

    [ObservableProperty]
    private string _elapsedLabel = "00:00";

    public ObservableCollection<PresentationLineRow> Lines { get; } = [];

    public ObservableCollection<PresentationStrengthRow> Strengths { get; } = [];

    public ObservableCollection<BramerelCockpitTiming> NearTiming { get; } = [];

    public void SetDocument(BramerelReadingDocument? document)
    {
        var customerId = document?.Subject.CustomerId ?? "";
        // Ordinal comparison, so passing the same customer's document again, or null twice, leaves
        // a running timer untouched.
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            ResetTimer();
        }

        _customerId = customerId;
        _document = AppEdition.IsPremium ? document : null;
        HasChart = _document is not null;
        CustomerName = _document?.Subject.DisplayName ?? "";
        RefreshData();
    }

    private void RefreshData()
    {
        // Cleared before the early return, so a missing document never leaves rows from the
        // previous reading.
        Lines.Clear();
        Strengths.Clear();
        NearTiming.Clear();
        if (!AppEdition.IsPremium || _document is null)
        {
            YongLine = CalendarLine = "";
            SubjectLine = HexagramLine = "";
            return;
        }

        var cockpit = BramerelCockpitSnapshotBuilder.Build(_document);
        SubjectLine = cockpit.SubjectLine;
        HexagramLine = cockpit.HexagramLine;
        YongLine = cockpit.YongLine;
        CalendarLine = cockpit.CalendarLine;
        foreach (var item in cockpit.NearTiming)
        {
            NearTiming.Add(item);
        }

        // Highest position first, so position 6 is shown at the top and position 1 at the bottom.
        foreach (var row in _document.Lines.OrderByDescending(x => x.Pos))
        {
            // Example: ShiYingMark "A" and MovingMark "B" give "［A］動B", and two empty marks give
            // "".
            var flags = (row.ShiYingMark.Length > 0 ? "［" + row.ShiYingMark + "］" : "")
                + (row.MovingMark.Length > 0 ? "動" + row.MovingMark : "");
            Lines.Add(new PresentationLineRow(
                row.PosLabel,
                row.Relative,
                $"{row.GanZhi}{row.BranchElement[^1]}",
                row.Beast,
                flags,
                row.FlagsText));
        }

        foreach (var row in _document.Strengths)
        {
            // The first three factor labels are kept, joined with ・, and Level5Label is shown in
            // brackets after Level3Label.
            Strengths.Add(new PresentationStrengthRow(
                row.RoleLabel,
                row.SubjectLabel,
                row.Level3Label + "（月令：" + row.Level5Label + "）",
                string.Join("・", row.FactorLabels.Take(3))));
        }
    }

    [RelayCommand]
    private void SelectTheme(PresentationTheme theme) => SelectedTheme = theme;

    [RelayCommand]
    private void StartTimer()
    {
        // A second start is ignored. Tick then shows the current time at once rather than waiting
        // for the next call.
        if (!AppEdition.IsPremium || _stopwatch.IsRunning)
        {
            return;
        }

        _stopwatch.Start();
        IsTimerRunning = true;
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        // Stopping keeps the accumulated time, so a later StartTimer continues from it. Only
        // ResetTimer clears it.
        _stopwatch.Stop();
        IsTimerRunning = false;
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        IsTimerRunning = false;
        ElapsedLabel = FormatElapsed(0);
    }

    public void Tick()
    {
        // A stopped timer with nothing elapsed keeps the label set by ResetTimer. A stopped timer
        // with time on it still shows its frozen value.
        if (!_stopwatch.IsRunning && _stopwatch.Elapsed <= TimeSpan.Zero)
        {
            return;
        }

        ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
    }

    public IReadOnlyList<PresentationThemeOption> ThemeOptions { get; } =
    [
        new(PresentationTheme.HexagramOverview, "卦の要点"),
        new(PresentationTheme.SixLines, "六爻の配置"),
        new(PresentationTheme.YongStrength, "用神と旺衰"),
        new(PresentationTheme.Timing, "応期の候補")
    ];

    private static string FormatElapsed(int totalSeconds)
    {
        // Negative input is clamped to zero. 125 seconds formats as "02:05", and 3725 seconds
        // formats as "1:02:05".
        var span = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return span.Hours > 0 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"mm\:ss");
    }
}

public sealed record PresentationStrengthRow(
    string Role,
    string Subject,
    string Level,
    string Factors);
