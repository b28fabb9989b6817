using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class DocumentMSDetailWindow : BackofficeWindow
{
    private readonly DocumentMSDetailVM _viewModel;

    public DocumentMSDetailWindow(Guid? documentId = null)
    {
        InitializeComponent();
        _viewModel = new DocumentMSDetailVM(documentId) { Window = this };
        _viewModel.RequestClose += Close;
        DataContext = _viewModel;
    }

    private async void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox || (e.Key != Key.Tab && e.Key != Key.Enter))
            return;

        e.Handled = true;
        if (await _viewModel.OnReferenceLostFocus())
            textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        else
            textBox.SelectAll();
    }

    private void Quantity_LostFocus(object sender, RoutedEventArgs e) => _viewModel.QuantityLostFocusCommand.Execute(null);

    private Task<bool> DataGrid_EndOfLineReachedAsync() => _viewModel.OnEndOfLine();
}
