/*
 * Carrier list window whose view model comes from the service container; its handlers are
 * unregistered when the window closes.
 */
using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class CarrierIndexWindow : BackofficeWindow
{
    public CarrierIndexWindow()
    {
        InitializeComponent();
        var vm = ServiceLocator.GetRequiredService<CarrierIndexVM>();
        DataContext = vm;
        Closed += (_, _) => vm.UnregisterHandlers();
    }
}
