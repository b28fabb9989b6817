using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class DocumentEXIndexWindow : BackofficeWindow
{
	public DocumentEXIndexWindow()
	{
		InitializeComponent();
		var vm = ServiceLocator.GetRequiredService<DocumentEXIndexVM>();
		// Releases the view model's handlers once the window has closed.
		Closed += (_, _) => vm.UnregisterHandlers();
		DataContext = vm;
	}
}
