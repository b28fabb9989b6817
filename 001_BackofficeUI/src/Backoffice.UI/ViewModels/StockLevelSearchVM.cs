/*
 * Backs a modal stock-level picker that queries stock levels once, with the filter given at
 * construction, and hands the outcome to the host through RequestClose. Double-clicking a row or
 * confirming the selection reports true with that row. Cancelling reports false with no row.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Data.Models;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public partial class StockLevelSearchVM : ObservableObject
{
    private readonly IInventoryService _inventoryService;
    private readonly ILocationService _locationService;
    /// <summary>
    /// Fixed at construction; every load uses this same filter.
    /// </summary>
    private readonly InventoryFilter _filter;
    private readonly IMessageDialogManager _messageDialogManager;

    public ObservableCollection<StockLevel> StockLevels { get; } = [];

    [ObservableProperty]
    public partial string SearchQuery { get; set; } = string.Empty;

    /// <summary>
    /// Each selection change re-queries CanConfirm, so the Confirm command is enabled only while a
    /// row is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial StockLevel? SelectedItem { get; set; }

    /// <summary>
    /// Arguments are whether the pick was accepted and the chosen row; with no subscriber, the
    /// commands below do nothing.
    /// </summary>
    public event Action<bool, StockLevel?>? RequestClose;

    public StockLevelSearchVM(IInventoryService inventoryService, ILocationService locationService, InventoryFilter filter, IMessageDialogManager messageDialogManager)
    {
        _inventoryService = inventoryService;
        _locationService = locationService;
        _filter = filter;
        _messageDialogManager = messageDialogManager;
        LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            await RefreshStockLevels();
        }
        catch (Exception ex)
        {
            _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    private async Task RefreshStockLevels()
    {
        var results = await _inventoryService.GetStockLevelsAsync(filter: _filter);

        StockLevels.Clear();
        foreach (var result in results)
        {
            StockLevels.Add(result);
        }
    }

    [RelayCommand]
    protected void GridDoubleClick(StockLevel? selectedItem)
    {
        // Reports the row passed as the command parameter, not SelectedItem, and does not filter
        // out null.
        RequestClose?.Invoke(true, selectedItem);
    }

    [RelayCommand]
    protected void Cancel()
    {
        RequestClose?.Invoke(false, null);
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    protected void Confirm()
    {
        // Repeats the CanConfirm check for callers that execute the command without consulting
        // CanExecute.
        if (SelectedItem is null) return;
        RequestClose?.Invoke(true, SelectedItem);
    }

    protected bool CanConfirm() => SelectedItem is not null;
}
