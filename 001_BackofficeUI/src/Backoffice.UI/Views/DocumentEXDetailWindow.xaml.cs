/*
 * Detail editor for one document, or a new one when documentId is null. The view model holds a
 * reference to this window and can ask it to close. Quantity focus loss, grid end-of-line and Tab
 * or Enter in reference boxes are all passed to the view model.
 */
using Backoffice.UI.ViewModels;
using Notification.Wpf.Controls;
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Wpf.Components;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Backoffice.UI.Views;
public partial class DocumentEXDetailWindow : BackofficeWindow
{
	private readonly DocumentEXDetailVM _viewModel;

	public DocumentEXDetailWindow(Guid? documentId = null)
	{
		InitializeComponent();

		_viewModel = new DocumentEXDetailVM(documentId);
		_viewModel.Window=this;
		DataContext = _viewModel;
		_viewModel.RequestClose += ViewModel_RequestClose;
	}

	private void ViewModel_RequestClose()
	{
		Close();
	}

	/// <summary>
	/// Runs the quantity command with a null parameter each time the field loses focus.
	/// </summary>
	private void Quantity_LostFocus(object sender, RoutedEventArgs e) => _viewModel.QuantityLostFocusCommand.Execute(null);

	private Task<bool> DataGrid_EndOfLineReachedAsync() => _viewModel.OnEndOfLine();

	private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (sender == null) return;

		if (sender is not TextBox textBox) return;

		if (e.Key == Key.Tab || e.Key == Key.Enter)
		{
			// Marking the key handled stops WPF's own Tab navigation, so focus changes only after
			// the asynchronous check finishes.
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

}
