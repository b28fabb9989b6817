/*
 * Product search dialog: results come from IProductService.SearchAsync using the constructor's
 * filter, includes and location, and the chosen product is placed in Result.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.BackofficeWindows;

public partial class ProductSearchWindow : BackofficeWindow
{
    public Product? Result;

    public ProductSearchWindow(ProductFilter? filter = null, string[]? includes = null, Location? location = null)
    {
        InitializeComponent();
        var productService = ServiceLocator.GetRequiredService<IProductService>();
        var viewModel = new SearchVM<Product>(text => productService.SearchAsync(text, filter, includes, location));
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            // Result is set before DialogResult, which closes the window, so it is ready when
            // ShowDialog returns.
            DialogResult = hasResult;
        };
        DataContext = viewModel;
        // Runs a first search with empty text; it is not awaited.
        _ = viewModel.Search();
    }
}
