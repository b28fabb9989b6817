using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class CarrierIndexWindow : BackofficeWindow
{
    public CarrierIndexWindow()
    {
        InitializeComponent();
        DataContext = ServiceLocator.GetRequiredService<CarrierIndexVM>();
    }
}
