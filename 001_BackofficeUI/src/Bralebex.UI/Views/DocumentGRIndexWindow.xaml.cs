using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;
public partial class DocumentGRIndexWindow : BackofficeWindow
{
	public DocumentGRIndexWindow()
	{
		InitializeComponent();
		DataContext = ServiceLocator.GetRequiredService<DocumentGRIndexVM>();
	}
}
