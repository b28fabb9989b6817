/*
 * Shows a modal customer search backed by a CustomerSearchVM built from an optional filter and
 * includes. The view model's close request fills DialogResult and Result.
 */
using Backoffice.UI.ViewModels;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;
using System.Windows;

namespace Backoffice.UI.Views;

public partial class CustomerSearchWindow : BackofficeWindow
{
	public Customer? Result;

	public CustomerSearchWindow(
		CustomerFilter? filter = null,
		string[]? includes = null)
	{
		CustomerSearchVM vm = new CustomerSearchVM(filter, includes);
		DataContext = vm;

		vm.RequestClose += ViewModel_RequestClose;
		Closed += (_, _) => vm.UnregisterHandlers();

		InitializeComponent();
	}

	/// <summary>
	/// Setting DialogResult closes a window shown with ShowDialog, so Result is assigned first for
	/// the caller to read.
	/// </summary>
	private void ViewModel_RequestClose(bool hasResult, Customer? result)
	{
		Result = result;
		DialogResult = hasResult;
	}

}
