/*
 * Modal dialog that picks a stock level under an InventoryFilter; when the view model asks to
 * close, the chosen level goes to Result and its flag to DialogResult.
 */
using Backoffice.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class StockLevelSearchWindow : BackofficeWindow
{
    public StockLevel? Result;

    public StockLevelSearchWindow(InventoryFilter filter)
    {
        InitializeComponent();
        // The filter is passed as an explicit argument, and the provider resolves the view model's
        // other constructor parameters.
        var viewModel = ActivatorUtilities.CreateInstance<StockLevelSearchVM>(ServiceLocator.ServiceProvider, filter);
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
    }
}
