/*
 * Modal document search limited to one series and customer, with the chosen document returned
 * through DialogResult and Result.
 */
using Backoffice.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;
using System.Windows;
namespace Backoffice.UI.Views;

public partial class DocumentECSearchWindow : BackofficeWindow
{
	public Document? Result;

	public DocumentECSearchWindow(Guid seriesId, Guid customerId,Dictionary<Guid, List<Guid>> excludedLineIds)
	{
		InitializeComponent();

		// ActivatorUtilities combines DI services with these explicit arguments. A null exclusion
		// map becomes an empty dictionary, so the view model never receives null.
		var vm = ActivatorUtilities.CreateInstance<DocumentECSearchVM>(
		ServiceLocator.ServiceProvider,
		seriesId,customerId,
		excludedLineIds ?? new Dictionary<Guid, List<Guid>>()
		);

		DataContext = vm;

		vm.RequestClose += ViewModel_RequestClose;
	}

	private void ViewModel_RequestClose(bool hasResult, Document? result)
	{
		Result = result;
		DialogResult = hasResult;
	}
}
