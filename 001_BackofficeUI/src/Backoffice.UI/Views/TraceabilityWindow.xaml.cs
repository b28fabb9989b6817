/*
 * Window whose TraceabilityVM is resolved through the service locator, so the container supplies
 * its dependencies.
 */
using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class TraceabilityWindow : BackofficeWindow
{
    public TraceabilityWindow()
    {
        InitializeComponent();
        DataContext = ServiceLocator.GetRequiredService<TraceabilityVM>();
    }
}
