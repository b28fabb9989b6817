/*
 * Index window whose view model comes from the service locator and gets a reference to this
 * window. UnregisterHandlers runs after the window closes.
 */
using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;
using System.Windows;

namespace Backoffice.UI.Views;
public partial class DocumentECIndexWindow : BackofficeWindow
{
	public DocumentECIndexWindow()
	{
		InitializeComponent();
		DocumentECIndexVM vm=ServiceLocator.GetRequiredService<DocumentECIndexVM>();
		vm.Window = this;
		Closed += (_, _) => vm.UnregisterHandlers();
		DataContext = vm;
	}


}
