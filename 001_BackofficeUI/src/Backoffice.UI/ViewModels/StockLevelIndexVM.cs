/*
 * Backs a stock-level browsing screen that loads locations holding stock and lets the user narrow
 * the StockLevels grid by location, product and lot code. Startup loads locations first, then
 * stock levels. Every change to one of the three filters reloads the grid, and stale query results
 * are dropped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Data.Models;
using Shared.Data.Filters;
using Shared.Interfaces;
using Shared.Client.Wpf.BackofficeWindows;

namespace Backoffice.UI.ViewModels;

public partial class StockLevelIndexVM : ObservableObject
{
    private readonly IInventoryService _inventoryService;
    private readonly ILocationService _locationService;
    private readonly IMessageDialogManager _messageDialogManager;
    /// <summary>
    /// Counts RefreshStockLevels calls; each call keeps its own number, and only the latest call
    /// may fill StockLevels.
    /// </summary>
    private int _stockLevelsRefresh;

    public ObservableCollection<Location> Locations { get; set; } = [];
    public ObservableCollection<StockLevel> StockLevels { get; } = [];

    [ObservableProperty]
    public partial Location? SelectedLocation { get; set; }

    [ObservableProperty]
    public partial Product? SelectedProduct { get; set; }

    [ObservableProperty]
    public partial string LotCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial StockLevel? SelectedItem { get; set; }

    public StockLevelIndexVM(IInventoryService inventoryService, ILocationService locationService, IMessageDialogManager messageDialogManager)
    {
        _inventoryService = inventoryService;
        _locationService = locationService;
        _messageDialogManager = messageDialogManager;
        // Not awaited, so the constructor returns before data arrives; failures from either
        // refresh reach the user through the dialog in InitializeAsync rather than the caller.
        InitializeAsync();
    }


    private async Task InitializeAsync()
    {
        try
        {
            await RefreshData();
            await RefreshStockLevels();
        }
        catch (Exception ex)
        {
            _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    protected async Task RefreshData()
    {
        await Task.WhenAll([
            RefreshLocations()
        ]);
    }

    protected async Task RefreshLocations()
    {
        var locations = await _locationService.GetAllAsync(filter: new LocationFilter { HasStock = true });

        // The collection update runs on the UI thread; the completion source carries its success
        // or exception back, so the await below fails if the update fails.
        var tcs = new TaskCompletionSource<bool>();

        Action updateLocations = () =>
        {
            try
            {
                // The selection is kept by Id because the reloaded list holds new Location
                // objects; if Id 7 was selected, the new object with Id 7 is reselected, and if it
                // no longer has stock the selection stays null.
                var selectedLocationId = SelectedLocation?.Id;
                Locations.Clear();
                foreach (var p in locations)
                {
                    Locations.Add(p);
                }

                // Each assignment that changes the value fires OnSelectedLocationChanged, so a
                // reselect can start two stock queries in a row; the counter lets only the second
                // apply.
                SelectedLocation = null;
                if (selectedLocationId.HasValue)
                    SelectedLocation = Locations.FirstOrDefault(p => p.Id == selectedLocationId);

                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        };

        if (Application.Current.Dispatcher.CheckAccess())
        {
            updateLocations();
        }
        else
        {
            Application.Current.Dispatcher.Invoke(updateLocations);
        }

        await tcs.Task;
    }

    private async Task RefreshStockLevels()
    {
        var refresh = ++_stockLevelsRefresh;
        var results = await _inventoryService.GetStockLevelsAsync(filter: new InventoryFilter
        {
            LocationId = SelectedLocation?.Id,
            ProductId = SelectedProduct?.Id,
            LotCode = LotCode,
        });
        // If another call started during the await, these results are stale and are discarded; for
        // example, this is call 3 but a lot-code edit has raised the counter to 4.
        if (refresh != _stockLevelsRefresh) return;

        StockLevels.Clear();
        foreach (var result in results)
        {
            StockLevels.Add(result);
        }
    }

    private Product? ShowProductSearchWindow()
    {
        var productSearch = new ProductSearchWindow();
        if (productSearch.ShowDialog() == true && productSearch.Result is not null)
        {
            return productSearch.Result;
        }
        return null;
    }

    [RelayCommand]
    private void ProductSearch()
    {
        var result = ShowProductSearchWindow();
        // A cancelled or empty search keeps the current product, so no reload is triggered.
        if (result is null) return;
        SelectedProduct = result;
    }

    [RelayCommand]
    private void ProductClear()
    {
        SelectedProduct = null;
    }


    // Trigger automatic reloads when critical state variables are altered
    async partial void OnSelectedLocationChanged(Location? oldValue, Location? newValue) => await RefreshStockLevels();
    async partial void OnSelectedProductChanged(Product? oldValue, Product? newValue) => await RefreshStockLevels();
    async partial void OnLotCodeChanged(string? oldValue, string newValue) => await RefreshStockLevels();
}
