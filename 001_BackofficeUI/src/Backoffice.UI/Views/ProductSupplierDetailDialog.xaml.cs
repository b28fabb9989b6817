/*
 * Modal dialog that edits one supplier entry of a product through ProductSupplierDetailVM; when
 * the view model asks to close, it keeps the returned entry in Result and sets DialogResult from
 * its flag.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ProductSupplierDetailDialog : BackofficeWindow
{
    public ProductSupplier? Result;

    public ProductSupplierDetailDialog(Product product, ProductSupplier? productSupplier = null)
    {
        InitializeComponent();
        var viewModel = new ProductSupplierDetailVM(product, productSupplier!);
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
    }
}
