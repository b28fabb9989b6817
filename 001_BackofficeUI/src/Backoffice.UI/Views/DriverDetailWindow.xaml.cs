/*
 * Hosts DriverDetailVM, which takes no id; the window closes when the view model raises
 * RequestClose.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class DriverDetailWindow : BackofficeWindow
{
    public DriverDetailWindow()
    {
        InitializeComponent();
        var viewModel = new DriverDetailVM();
        viewModel.RequestClose += Close;
        DataContext = viewModel;
    }
}
