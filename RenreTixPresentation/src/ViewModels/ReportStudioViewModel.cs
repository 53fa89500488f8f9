/*
 * Drives the report studio: which chapters of the standard and complete reports are printed, and
 * an optional custom chapter. The lists follow ReportLayoutCatalog's order; a chapter the saved
 * layout does not mention is on. Save writes the layout that the PDF exporter reads on each run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreTix.Application.Operations;

namespace RenreTix.Presentation.ViewModels;

public sealed partial class ReportStudioViewModel : ObservableObject
{
    private readonly IReportLayoutStore _store;

    [ObservableProperty] private string _customChapterTitle = "";
    [ObservableProperty] private string _customChapterBody = "";
    [ObservableProperty] private string _status = "";

    public ReportStudioViewModel(IReportLayoutStore store)
    {
        _store = store;
        // When the store returns null, the catalog default layout is used.
        Apply(_store.Load() ?? ReportLayoutCatalog.CreateDefault());
    }

    public ObservableCollection<ReportChapterItem> StandardChapters { get; } = [];
    public ObservableCollection<ReportChapterItem> CompleteChapters { get; } = [];

    private void Apply(ReportLayoutSettings settings)
    {
        // The catalog decides which chapters are listed and in what order; saved settings only
        // supply the on/off flags.
        Fill(StandardChapters, ReportLayoutCatalog.StandardChapters, settings.StandardChapters);
        Fill(CompleteChapters, ReportLayoutCatalog.CompleteChapters, settings.CompleteChapters);
        CustomChapterTitle = settings.CustomChapterTitle;
        CustomChapterBody = settings.CustomChapterBody;
    }

    private static void Fill(ObservableCollection<ReportChapterItem> items, IReadOnlyList<ReportChapterInfo> catalog, IReadOnlyList<ReportChapterSetting> saved)
    {
        items.Clear();
        // Each catalog chapter looks up its saved entry by Key. A chapter with no saved entry is
        // enabled, and saved keys missing from the catalog are dropped. For example, a saved list
        // holding only one key set to false turns that chapter off and leaves every other chapter
        // on.
        foreach (var c in catalog)
            items.Add(new ReportChapterItem(c.Key, c.DisplayName, c.Description, saved.FirstOrDefault(s => s.Key == c.Key)?.Enabled ?? true));
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // The layout is built from the lists in their shown order, and the custom chapter text
            // is trimmed before it is stored.
            _store.Save(new ReportLayoutSettings(
                StandardChapters.Select(i => new ReportChapterSetting(i.Key, i.IsEnabled)).ToList(),
                CompleteChapters.Select(i => new ReportChapterSetting(i.Key, i.IsEnabled)).ToList(),
                CustomChapterTitle.Trim(), CustomChapterBody.Trim()));
            Status = "鑑定書の章立てを保存しました。次のPDF出力から反映されます。";
        }
        catch (Exception ex)
        {
            // Any failure from the store is shown in the status line instead of being thrown to
            // the view.
            Status = "保存できませんでした: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ResetToDefault()
    {
        // This only changes what is on screen; the store keeps the old layout until Save is run.
        Apply(ReportLayoutCatalog.CreateDefault());
        Status = "既定の章立てに戻しました（保存で反映されます）。";
    }
}
