/*
 * Drives the live reading cockpit: the snapshot lines of the shown reading, the sections of the
 * reading text that belong to the chosen theme, a session stopwatch and the customer's timed notes.
 * SetDocument takes the document (or null outside premium) and the reading text; the stopwatch
 * resets when the customer changes. The timer API is the same as PresentationModeViewModel's.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;

namespace RenreTix.Presentation.ViewModels;

public sealed partial class LiveCockpitViewModel : ObservableObject
{
    private readonly ICockpitNoteStore _notes;
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// An empty id means the reading has no customer. Notes are neither loaded nor saved while it
    /// is empty.
    /// </summary>
    private string _customerId = "";
    /// <summary>
    /// The narrative is kept so that changing the theme can extract sections again without the
    /// document.
    /// </summary>
    private string _readingText = "";

    [ObservableProperty] private string _subjectLine = "";
    [ObservableProperty] private string _hexagramLine = "";
    [ObservableProperty] private string _yongLine = "";
    [ObservableProperty] private string _strengthLine = "";
    [ObservableProperty] private string _calendarLine = "";
    [ObservableProperty] private string _selectedThemeLabel = BramerelCockpitThemes.Labels[0];
    [ObservableProperty] private string _elapsedLabel = "00:00";
    [ObservableProperty] private string _noteText = "";
    [ObservableProperty] private string _noteStatus = "";

    public LiveCockpitViewModel(ICockpitNoteStore notes) => _notes = notes;

    public IReadOnlyList<string> ThemeLabels => BramerelCockpitThemes.Labels;
    public ObservableCollection<BramerelCockpitTiming> NearTiming { get; } = [];
    public ObservableCollection<BramerelCockpitSection> Sections { get; } = [];
    public ObservableCollection<CockpitNoteEntry> Notes { get; } = [];

    public void SetDocument(BramerelReadingDocument? document, string autoNarrative)
    {
        // A null document maps to an empty id. Moving from a customer's reading to no reading
        // therefore also counts as a change and resets the stopwatch.
        var customerId = document?.Subject.CustomerId ?? "";
        // Another document for the same customer keeps the stopwatch running.
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            ResetTimer();
        }

        _customerId = customerId;
        // The narrative is ignored when there is no document, so no sections are extracted.
        _readingText = document is null ? "" : autoNarrative ?? "";
        var snapshot = document is null ? null : BramerelCockpitSnapshotBuilder.Build(document);
        SubjectLine = snapshot?.SubjectLine ?? "";
        HexagramLine = snapshot?.HexagramLine ?? "";
        YongLine = snapshot?.YongLine ?? "";
        StrengthLine = snapshot?.StrengthLine ?? "";
        CalendarLine = snapshot?.CalendarLine ?? "";
        NearTiming.Clear();
        // With no snapshot the collection is left empty.
        foreach (var item in snapshot?.NearTiming ?? []) NearTiming.Add(item);
        // Both fields must be assigned before these calls, because RefreshSections reads
        // _readingText and LoadNotes reads _customerId.
        RefreshSections();
        LoadNotes();
    }

    partial void OnSelectedThemeLabelChanged(string value) => RefreshSections();

    private void RefreshSections()
    {
        Sections.Clear();
        foreach (var section in BramerelCockpitThemes.Extract(_readingText, SelectedThemeLabel)) Sections.Add(section);
    }

    private void LoadNotes()
    {
        Notes.Clear();
        if (_customerId.Length == 0) return;
        foreach (var note in _notes.Load(_customerId)) Notes.Add(note);
    }

    /// <summary>メモは顧客に紐づいた鑑定にだけ残す（経過秒と選択中のテーマを添える）。</summary>
    [RelayCommand]
    private void SaveNote()
    {
        // The typed note text is kept, so it is not lost when no customer is attached.
        if (_customerId.Length == 0) { NoteStatus = "顧客に紐づいた鑑定でメモを残せます。"; return; }
        // A blank or whitespace-only note is ignored without any status message.
        if (string.IsNullOrWhiteSpace(NoteText)) return;
        // The elapsed time is truncated to whole seconds, so 95.8 s is stored as 95.
        _notes.Append(_customerId, new CockpitNoteEntry(DateTimeOffset.Now, SelectedThemeLabel, (int)_stopwatch.Elapsed.TotalSeconds, NoteText.Trim()));
        NoteText = "";
        NoteStatus = "メモを保存しました。";
        // The list is reloaded from the store rather than appended to, so it shows exactly what
        // the store holds.
        LoadNotes();
    }

    [RelayCommand]
    private void DeleteNote(CockpitNoteEntry? note)
    {
        if (note is null || _customerId.Length == 0) return;
        _notes.Delete(_customerId, note.EntryId);
        LoadNotes();
    }

    [RelayCommand]
    private void StartTimer()
    {
        // Starting a running stopwatch does nothing, including the label refresh.
        if (_stopwatch.IsRunning) return;
        _stopwatch.Start();
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        // Stopping keeps the elapsed time, and Tick shows the final value.
        _stopwatch.Stop();
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        // The label is set directly because Tick returns early for a stopped, zeroed stopwatch and
        // would leave the old text.
        ElapsedLabel = "00:00";
    }

    public void Tick()
    {
        // Tick is public so that outside code can call it. It does nothing when the stopwatch is
        // stopped at zero.
        if (!_stopwatch.IsRunning && _stopwatch.Elapsed <= TimeSpan.Zero) return;
        var span = TimeSpan.FromSeconds((int)_stopwatch.Elapsed.TotalSeconds);
        // Hours appear only past one hour: 95 s shows "01:35" and 3725 s shows "1:02:05".
        ElapsedLabel = span.Hours > 0 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"mm\:ss");
    }
}
