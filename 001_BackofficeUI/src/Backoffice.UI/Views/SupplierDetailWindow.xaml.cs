/*
 * Window for SupplierDetailVM, built from an optional supplier id that is null by default; the
 * view model's RequestClose closes the window.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class SupplierDetailWindow : BackofficeWindow
{
    public SupplierDetailWindow(Guid? supplierId = null)
    {
        InitializeComponent();
        var viewModel = new SupplierDetailVM(supplierId);
        viewModel.RequestClose += Close;
        DataContext = viewModel;
    }
}
