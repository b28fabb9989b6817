/*
 * Chooses several products, starting from the given ids. Result holds the chosen ids and is set
 * before DialogResult closes the dialog; handlers are unregistered on close.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ProductMultiSelectDialog : BackofficeWindow
{
    public List<Guid>? Result;

    public ProductMultiSelectDialog(List<Guid>? selectedProductIds = null)
    {
        InitializeComponent();
        var viewModel = new ProductMultiSelectVM(selectedProductIds);
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
        Closed += (_, _) => viewModel.UnregisterHandlers();
    }
}
