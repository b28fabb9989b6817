/*
 * Modal editor for one customer shipping address, where null means a new one. The view model's
 * close request supplies the dialog outcome and the edited address.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Wpf.Components;
using System.Windows;

namespace Backoffice.UI.Views;
public partial class CustomerShippingAddressDetailDialog : BackofficeWindow
{
	public CustomerAddress? Result;

	private readonly CustomerShippingAddressDetailVM _viewModel;

	public CustomerShippingAddressDetailDialog(CustomerAddress? customerShippingAddress = null)
	{
		InitializeComponent();
		_viewModel = new CustomerShippingAddressDetailVM(customerShippingAddress);
		DataContext = _viewModel;
		_viewModel.RequestClose += ViewModel_RequestClose;
	}

	/// <summary>
	/// Result is stored before DialogResult, because setting DialogResult closes the modal window.
	/// </summary>
	private void ViewModel_RequestClose(bool hasResult, CustomerAddress? result)
	{
		Result = result;
		DialogResult = hasResult;
	}
}
