/*
 * Hosts ProductPackagingDetailVM for one packaging; when the view model asks to close, its result
 * and outcome become Result and DialogResult.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ProductPackagingDetailDialog : BackofficeWindow
{
    public ProductPackaging? Result;

    public ProductPackagingDetailDialog(ProductPackaging? productPackaging = null)
    {
        InitializeComponent();
        var viewModel = new ProductPackagingDetailVM(productPackaging);
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
    }
}
