/*
 * Hosts ProductPackagingLineDetailVM for one packaging line, passing on the product ids to
 * exclude. The view model's close request sets Result and then DialogResult, which closes the
 * dialog.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ProductPackagingLineDetailDialog : BackofficeWindow
{
    public ProductPackagingLine? Result;

    public ProductPackagingLineDetailDialog(List<Guid> excludedProductIds, ProductPackagingLine? productPackagingLine = null)
    {
        InitializeComponent();
        var viewModel = new ProductPackagingLineDetailVM(excludedProductIds, productPackagingLine!);
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
    }
}
