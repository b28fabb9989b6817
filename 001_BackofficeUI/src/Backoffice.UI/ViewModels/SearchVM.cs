/*
 * Search passes SearchQuery to the given function, replaces Items with the results and selects the
 * first. Confirm raises RequestClose with true and the selection, and Cancel raises it with false
 * and null.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Backoffice.UI.ViewModels;

/// <summary>Lists what the search finds for the typed text; Confirm returns the selected record.</summary>
public partial class SearchVM<T>(Func<string?, Task<List<T>>> search) : ObservableObject where T : class
{
    public event Action<bool, T?>? RequestClose;

    public ObservableCollection<T> Items { get; } = [];

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private T? selectedItem;

    [RelayCommand]
    public async Task Search()
    {
        var items = await search(SearchQuery);
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);
        // This is null when nothing is found, and Confirm then does nothing.
        SelectedItem = Items.FirstOrDefault();
    }

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedItem != null)
            RequestClose?.Invoke(true, SelectedItem);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false, null);
}
