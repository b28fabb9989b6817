/*
 * Detail editor for one document, or a new one when documentId is null, which closes itself when
 * the view model asks. Tab or Enter in a reference box waits for the view model's check before
 * focus moves.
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
public partial class DocumentECDetailWindow : BackofficeWindow
{
	private readonly DocumentECDetailVM _viewModel;

	public DocumentECDetailWindow(Guid? documentId = null)
	{
		InitializeComponent();

		_viewModel = new DocumentECDetailVM(documentId);
		_viewModel.RequestClose += ViewModel_RequestClose;
		DataContext = _viewModel;
	}

	private void ViewModel_RequestClose()
	{
		Close();
	}


	/// <summary>
	/// Wraps the view model's synchronous end-of-line answer in a completed task to match the
	/// grid's asynchronous handler.
	/// </summary>
	private Task<bool> DataGrid_EndOfLineReachedAsync() => Task.FromResult(_viewModel.OnEndOfLine());

	private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (sender == null) return;

		if (sender is not TextBox textBox) return;

		if (e.Key == Key.Tab || e.Key == Key.Enter)
		{
			e.Handled = true;

			HandleAsyncFocusLogic(textBox);
		}
	}
	/// <summary>
	/// On false, focus stays in the box with its text selected, so the next keystroke replaces it.
	/// </summary>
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
