/*
 * Hosts DocumentRMDetailVM, which receives this window. The window closes through RequestClose and
 * unregisters the view model's handlers on Closed. Reference-cell keys and the grid's end of line
 * are forwarded to the view model.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;
using System.Windows.Input;

namespace Backoffice.UI.Views;

public partial class DocumentRMDetailWindow : BackofficeWindow
{
    private readonly DocumentRMDetailVM _viewModel;

    public DocumentRMDetailWindow(Guid? documentId = null)
    {
        InitializeComponent();
        _viewModel = new DocumentRMDetailVM(documentId) { Window = this };
        _viewModel.RequestClose += Close;
        Closed += (_, _) => _viewModel.UnregisterHandlers();
        DataContext = _viewModel;
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) => ReferenceCell.OnPreviewKeyDown(sender, e, _viewModel.OnReferenceLostFocus);

    private Task<bool> DataGrid_EndOfLineReachedAsync() => _viewModel.OnEndOfLine();
}
