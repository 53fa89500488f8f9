/*
 * Wraps a customer for a tick-list, passing through its labels and holding a selection flag that
 * notifies bound views when it changes.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenreTix.Presentation.Models;

/// <summary>
/// 人物チェックリスト用。
/// </summary>
public sealed partial class SelectableMember : ObservableObject
{
    public SelectableMember(CustomerListItem customer)
    {
        Customer = customer;
    }

    public CustomerListItem Customer { get; }
    public string DisplayName => Customer.DisplayName;
    public string BirthLabel => $"{Customer.BirthDate:yyyy年M月d日}" + (Customer.BirthTime is { } t ? $" {t:HH:mm}" : "");

    /// <summary>
    /// The toolkit generates the public IsSelected property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
