/*
 * Hosts DocumentSIDetailVM, which receives this window. Supplier search, reference-cell keys and
 * the grid's end of line are handled through the view model. Its handlers are unregistered on
 * Closed.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;
using System.Windows;
using System.Windows.Input;

namespace Backoffice.UI.Views;

public partial class DocumentSIDetailWindow : BackofficeWindow
{
    private readonly DocumentSIDetailVM _viewModel;

    public DocumentSIDetailWindow(Guid? documentId = null)
    {
        InitializeComponent();
        _viewModel = new DocumentSIDetailVM(documentId) { Window = this };
        _viewModel.RequestClose += Close;
        Closed += (_, _) => _viewModel.UnregisterHandlers();
        DataContext = _viewModel;
    }

    private void SupplierSearch_Click(object sender, RoutedEventArgs e)
    {
        var window = new SupplierSearchWindow();
        // The supplier changes only when the search window is confirmed; cancelling keeps the
        // current supplier.
        if (window.ShowDialog() == true)
            _viewModel.DocumentModel.Supplier = window.Result;
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) => ReferenceCell.OnPreviewKeyDown(sender, e, _viewModel.OnReferenceLostFocus);

    private Task<bool> DataGrid_EndOfLineReachedAsync() => _viewModel.OnEndOfLine();
}
