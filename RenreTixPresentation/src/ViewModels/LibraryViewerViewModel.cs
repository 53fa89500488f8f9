/*
 * Drives the premium reading library viewer: every entry of PremiumReadingLibrary, narrowed by
 * category and a search word, and the entries that the shown reading's chart reaches
 * (BramerelDeepDive.RelatedEntries). SetDocument replaces the related list; null clears it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreTix.Application.Readings;
using RenreTix.Text.Library;

namespace RenreTix.Presentation.ViewModels;

public sealed partial class LibraryViewerViewModel : ObservableObject
{
    private const string AllCategories = "すべて";
    /// <summary>
    /// The library is enumerated once here; filtering later works on this list rather than querying
    /// PremiumReadingLibrary again.
    /// </summary>
    private readonly IReadOnlyList<PremiumReadingEntry> _all = PremiumReadingLibrary.AllEntries().ToList();

    [ObservableProperty] private string _selectedCategory = AllCategories;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private PremiumReadingEntry? _selectedEntry;

    public LibraryViewerViewModel()
    {
        // The "すべて" entry comes first, followed by each distinct category in the order it first
        // appears among the entries.
        Categories = [AllCategories, .. _all.Select(e => e.Category).Distinct()];
        // This call is required because the change hooks run only when a property changes, and the
        // starting values of the category and search word never trigger them.
        RefreshEntries();
    }

    public IReadOnlyList<string> Categories { get; }
    public ObservableCollection<PremiumReadingEntry> Entries { get; } = [];
    public ObservableCollection<PremiumReadingEntry> RelatedEntries { get; } = [];

    public void SetDocument(BramerelReadingDocument? document)
    {
        // The list is cleared before the null check, so passing null leaves RelatedEntries empty.
        RelatedEntries.Clear();
        if (document is null) return;
        foreach (var entry in BramerelDeepDive.RelatedEntries(document.Chart)) RelatedEntries.Add(entry);
    }

    partial void OnSelectedCategoryChanged(string value) => RefreshEntries();
    partial void OnSearchTextChanged(string value) => RefreshEntries();

    private void RefreshEntries()
    {
        // A null search word counts as empty. Trimming makes a word of only spaces match every
        // entry.
        var word = (SearchText ?? "").Trim();
        Entries.Clear();
        // An entry passes when its category matches (or "すべて" is selected) and the word occurs in
        // its title or body, using case-sensitive ordinal Contains.
        foreach (var entry in _all.Where(e => (SelectedCategory == AllCategories || e.Category == SelectedCategory)
                     && (word.Length == 0 || e.Title.Contains(word) || e.Body.Contains(word))))
        {
            Entries.Add(entry);
        }
    }
}
