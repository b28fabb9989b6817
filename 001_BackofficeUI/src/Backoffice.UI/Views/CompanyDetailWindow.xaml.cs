/*
 * Hosts CompanyDetailVM, which takes no id; the window closes when the view model raises
 * RequestClose.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class CompanyDetailWindow : BackofficeWindow
{
    public CompanyDetailWindow()
    {
        InitializeComponent();
        var viewModel = new CompanyDetailVM();
        viewModel.RequestClose += Close;
        DataContext = viewModel;
    }
}
