/*
 * Window for the "OP" document index. Its view model comes from the container and is unregistered
 * from events when the window closes.
 */
using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class DocumentOPIndexWindow : BackofficeWindow
{
	public DocumentOPIndexWindow()
	{
		InitializeComponent();
		var vm = ServiceLocator.GetRequiredService<DocumentOPIndexVM>();
		Closed += (_, _) => vm.UnregisterHandlers();
		DataContext = vm;
	}
}
