/*
 * Detail window for one customer, or a new customer when no id is given; it closes when the view
 * model raises RequestClose.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;
public partial class CustomerDetailWindow : BackofficeWindow
{
	private readonly CustomerDetailVM _viewModel;

	public CustomerDetailWindow(Guid? customerId = null)
	{
		InitializeComponent();
		_viewModel = new CustomerDetailVM(customerId);
		_viewModel.RequestClose += Close;
		DataContext = _viewModel;
	}
}
