/*
 * Modal dialog that edits one unit of measure of a product through ProductUomDetailVM; when the
 * view model asks to close, its entry goes to Result and its flag to DialogResult.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ProductUomDetailDialog : BackofficeWindow
{
    public ProductUom? Result;

    public ProductUomDetailDialog(Product product, ProductUom? productUom = null)
    {
        InitializeComponent();
        var viewModel = new ProductUomDetailVM(product, productUom);
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
    }
}
