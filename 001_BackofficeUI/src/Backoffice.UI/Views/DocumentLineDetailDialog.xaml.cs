/*
 * Modal editor for one document line. It is set up by operation type, view mode, series, available
 * handling units and optional lay date, producer code, origin location and package flag. The view
 * model's close request supplies the dialog outcome and the line. Tab or Enter in the origin box
 * runs the view model's origin check before focus moves.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Data.ValueObjects;
using Shared.Wpf.Components;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Backoffice.UI.Views;
public partial class DocumentLineDetailDialog : BackofficeWindow
{
	public DocumentLine? Result;
	private readonly DocumentLineDetailVM _viewModel;

	public DocumentLineDetailDialog(
		OperationType operationType,
		bool isViewMode,
		Series series,
		DocumentLine? documentLine,
		List<HandlingUnit> handlingUnits,
		DateTime? layDate = null,
		string? eggProducerCode = null,
		Location? originLocation = null,
		bool movesPackages = false
		)
	{
		InitializeComponent();

		// Arguments pass through unchanged and in the same order, and documentLine may be null.
		_viewModel = new DocumentLineDetailVM(
		 operationType,
		isViewMode,
		series,
		 documentLine,
		handlingUnits,
		layDate,
		eggProducerCode,
		originLocation,
		 movesPackages
		);
		DataContext = _viewModel;
		_viewModel.RequestClose += ViewModel_RequestClose;
	}

	private void ViewModel_RequestClose(bool hasResult, DocumentLine? result)
	{
		Result = result;
		DialogResult = hasResult;
	}



	private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (sender == null) return;

		if (sender is not TextBox textBox) return;

		if (e.Key == Key.Tab || e.Key == Key.Enter)
		{
			// Handled stops the default Tab navigation, so focus moves only if the asynchronous
			// origin check succeeds.
			e.Handled = true;

			HandleAsyncFocusLogic(textBox);
		}
	}

	private async void HandleAsyncFocusLogic(TextBox textBox)
	{
		var result = await _viewModel.OnOriginCellLostFocus();

		if (result)
			textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
		else
		{
			textBox.Focus();
			textBox.SelectAll();
		}
	}
}
