using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;
public partial class DocumentDFIndexWindow : BackofficeWindow
{
	public DocumentDFIndexWindow()
	{
		InitializeComponent();
		DataContext = ServiceLocator.GetRequiredService<DocumentDFIndexVM>();
	}

}
