/*
 * Window whose StockLevelIndexVM is resolved through the service locator; the location clear
 * button sets the location box's selection to null, which clears that choice.
 */
using System.Windows;
using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class StockLevelIndexWindow : BackofficeWindow
{
    public StockLevelIndexWindow()
    {
        InitializeComponent();
        DataContext = ServiceLocator.GetRequiredService<StockLevelIndexVM>();
    }

    private void LocationClear_Click(object sender, RoutedEventArgs e) => LocationBox.SelectedItem = null;
}
