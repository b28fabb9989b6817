/*
 * Pairs a fixed item with a selection flag that raises change notifications when toggled.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Shared.Common;

public partial class SelectableItem<T>(T item, bool isSelected) : ObservableObject
{
    public T Item { get; } = item;

    [ObservableProperty]
    public partial bool IsSelected { get; set; } = isSelected;
}
