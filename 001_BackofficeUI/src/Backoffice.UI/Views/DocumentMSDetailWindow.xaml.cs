/*
 * Hosts DocumentMSDetailVM, which receives this window, closes it through RequestClose and has its
 * handlers unregistered on Closed. Key presses in reference cells, loss of focus on quantity and
 * the grid's end of line are all forwarded to the view model.
 */
using System.Windows;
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
        Closed += (_, _) => _viewModel.UnregisterHandlers();
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) => ReferenceCell.OnPreviewKeyDown(sender, e, _viewModel.OnReferenceLostFocus);

    private void Quantity_LostFocus(object sender, RoutedEventArgs e) => _viewModel.QuantityLostFocusCommand.Execute(null);

    private Task<bool> DataGrid_EndOfLineReachedAsync() => _viewModel.OnEndOfLine();
}
