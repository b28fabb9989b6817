using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class DocumentEXIndexWindow : BackofficeWindow
{
	public DocumentEXIndexWindow()
	{
		InitializeComponent();
		DataContext = ServiceLocator.GetRequiredService<DocumentEXIndexVM>();
	}
}
