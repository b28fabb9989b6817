/*
 * Hosts DocumentRFDetailVM; the window closes through RequestClose, and reference-cell keys are
 * forwarded to the view model.
 */
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;
using System.Windows.Input;

namespace Backoffice.UI.Views;

public partial class DocumentRFDetailWindow : BackofficeWindow
{
    private readonly DocumentRFDetailVM _viewModel;

    public DocumentRFDetailWindow(Guid? documentId = null)
    {
        InitializeComponent();
        _viewModel = new DocumentRFDetailVM(documentId);
        _viewModel.RequestClose += Close;
        DataContext = _viewModel;
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) => ReferenceCell.OnPreviewKeyDown(sender, e, _viewModel.OnReferenceLostFocus);

    /// <summary>
    /// OnEndOfLine is synchronous here, so its result is wrapped in a completed task to match the
    /// grid's handler.
    /// </summary>
    private Task<bool> DataGrid_EndOfLineReachedAsync() => Task.FromResult(_viewModel.OnEndOfLine());
}
