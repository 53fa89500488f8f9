/*
 * Holds one report chapter's key, texts and on/off state. Fixed chapters report CanEdit as false
 * and are dimmed to 0.6 opacity.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenreTix.Presentation.ViewModels;

/// <summary>出力レポートの章（表示・編集）。</summary>
public sealed partial class ReportChapterItem : ObservableObject
{
    [ObservableProperty]
    private bool _isEnabled;

    public ReportChapterItem(string key, string displayName, string description, bool isEnabled, bool isFixed = false)
    {
        Key = key;
        DisplayName = displayName;
        Description = description;
        // Assigned to the field directly, so construction raises no change notification.
        _isEnabled = isEnabled;
        IsFixed = isFixed;
    }

    public string Key { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public bool IsFixed { get; }

    public bool CanEdit => !IsFixed;

    public double RowOpacity => IsFixed ? 0.6 : 1.0;
}
