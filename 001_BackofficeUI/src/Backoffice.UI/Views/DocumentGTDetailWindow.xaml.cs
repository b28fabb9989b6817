/*
 * Detail editor for one document, or a new one when documentId is null, which closes when the view
 * model asks and unregisters the view model's handlers on close. Quantity focus loss and Tab or
 * Enter in reference boxes are passed to the view model.
 */
using Backoffice.UI.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Wpf.Components;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Backoffice.UI.Views;
public partial class DocumentGTDetailWindow : BackofficeWindow
{
	private readonly DocumentGTDetailVM _viewModel;

	public DocumentGTDetailWindow(Guid? documentId = null)
	{
		InitializeComponent();

		_viewModel = new DocumentGTDetailVM(documentId);
		DataContext = _viewModel;
		_viewModel.RequestClose += ViewModel_RequestClose;
		Closed += (_, _) => _viewModel.UnregisterHandlers();
	}

	private void ViewModel_RequestClose()
	{
		Close();
	}

	/// <summary>
	/// Runs the quantity command with a null parameter each time the field loses focus.
	/// </summary>
	private void Quantity_LostFocus(object sender, RoutedEventArgs e) => _viewModel.QuantityLostFocusCommand.Execute(null);

	private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (sender == null) return;

		if (sender is not TextBox textBox) return;

		if (e.Key == Key.Tab || e.Key == Key.Enter)
		{
			// Handling the key suppresses the default Tab move, so focus changes only once
			// OnReferenceLostFocus has returned.
			e.Handled = true;

			HandleAsyncFocusLogic(textBox);
		}
	}
	private async void HandleAsyncFocusLogic(TextBox textBox)
	{
		var result = await _viewModel.OnReferenceLostFocus();

		if (result)
			textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
		else
		{
			textBox.Focus();
			textBox.SelectAll();
		}
	}
	private async Task<bool> DataGrid_EndOfLineReachedAsync()
	{
		return await _viewModel.OnEndOfLine();
	}

}
