/*
 * Hosts DocumentOPDetailVM; the window closes on the view model's RequestClose and unregisters its
 * handlers on Closed.
 */
using System.Windows.Input;
using Backoffice.UI.ViewModels;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class DocumentOPDetailWindow : BackofficeWindow
{
    private readonly DocumentOPDetailVM _viewModel;

    public DocumentOPDetailWindow(Guid? documentId = null)
    {
        InitializeComponent();
        _viewModel = new DocumentOPDetailVM(documentId);
        _viewModel.RequestClose += Close;
        Closed += (_, _) => _viewModel.UnregisterHandlers();
        DataContext = _viewModel;
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) => ReferenceCell.OnPreviewKeyDown(sender, e, _viewModel.OnReferenceLostFocus);

    /// <summary>
    /// The byproduct grid uses the same reference-cell key handling but with its own lost-focus
    /// callback. This way byproduct references are handled separately from the main lines.
    /// </summary>
    private void Byproduct_PreviewKeyDown(object sender, KeyEventArgs e) => ReferenceCell.OnPreviewKeyDown(sender, e, _viewModel.OnByproductReferenceLostFocus);

    private Task<bool> DataGrid_EndOfLineReachedAsync() => _viewModel.OnEndOfLine();
}
