/*
 * Detail window for one carrier, or a new carrier when carrierId is null; it closes when its view
 * model asks.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class CarrierDetailWindow : BackofficeWindow
{
    public CarrierDetailWindow(Guid? carrierId)
    {
        InitializeComponent();
        var viewModel = new CarrierDetailVM(carrierId);
        viewModel.RequestClose += Close;
        DataContext = viewModel;
    }
}
