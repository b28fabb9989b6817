/*
 * Index window whose view model comes from the service locator, and whose UnregisterHandlers runs
 * once the window closes.
 */
using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;
public partial class DocumentDFIndexWindow : BackofficeWindow
{
	public DocumentDFIndexWindow()
	{
		InitializeComponent();
		var vm = ServiceLocator.GetRequiredService<DocumentDFIndexVM>();
		Closed += (_, _) => vm.UnregisterHandlers();
		DataContext = vm;
	}

}
