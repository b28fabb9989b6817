/*
 * Window showing a ProductionVM that it creates itself, not one taken from the service provider.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ProductionWindow : BackofficeWindow
{
    public ProductionWindow()
    {
        InitializeComponent();
        DataContext = new ProductionVM();
    }
}
