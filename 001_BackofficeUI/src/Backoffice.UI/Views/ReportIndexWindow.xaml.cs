/*
 * Window for ReportIndexVM, which is given the window and can close it; the view model's handlers
 * are unregistered once the window has closed.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ReportIndexWindow : BackofficeWindow
{
    public ReportIndexWindow()
    {
        InitializeComponent();
        var viewModel = new ReportIndexVM { Window = this };
        viewModel.RequestClose += Close;
        Closed += (_, _) => viewModel.UnregisterHandlers();
        DataContext = viewModel;
    }
}
