/*
 * Modal supplier search: a generic SearchVM calls ISupplierService.SearchAsync with the typed
 * text, the optional filter and the includes; when it asks to close, the chosen supplier goes to
 * Result and its flag to DialogResult.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class SupplierSearchWindow : BackofficeWindow
{
    public Supplier? Result;

    public SupplierSearchWindow(SupplierFilter? supplierFilter = null, string[]? includes = null, bool isTradeItem = false)
    {
        InitializeComponent();
        var supplierService = ServiceLocator.GetRequiredService<ISupplierService>();
        var viewModel = new SearchVM<Supplier>(text => supplierService.SearchAsync(text, supplierFilter, includes));
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
        // The first search starts without being awaited, so the constructor returns while the
        // search is still running.
        _ = viewModel.Search();
    }
}
