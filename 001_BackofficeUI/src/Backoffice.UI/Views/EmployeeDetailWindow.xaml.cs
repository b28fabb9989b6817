/*
 * Hosts EmployeeDetailVM, which takes no id; the window closes when the view model raises
 * RequestClose.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class EmployeeDetailWindow : BackofficeWindow
{
    public EmployeeDetailWindow()
    {
        InitializeComponent();
        var viewModel = new EmployeeDetailVM();
        viewModel.RequestClose += Close;
        DataContext = viewModel;
    }
}
