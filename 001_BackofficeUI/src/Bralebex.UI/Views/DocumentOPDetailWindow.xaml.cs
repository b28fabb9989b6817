using System.Windows.Controls;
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
        DataContext = _viewModel;
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) => OnReferenceKey(sender, e, _viewModel.OnReferenceLostFocus);

    private void Byproduct_PreviewKeyDown(object sender, KeyEventArgs e) => OnReferenceKey(sender, e, _viewModel.OnByproductReferenceLostFocus);

    private static async void OnReferenceKey(object sender, KeyEventArgs e, Func<Task<bool>> lookup)
    {
        if (sender is not TextBox textBox || (e.Key != Key.Tab && e.Key != Key.Enter))
            return;

        e.Handled = true;
        if (await lookup())
            textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        else
            textBox.SelectAll();
    }

    private Task<bool> DataGrid_EndOfLineReachedAsync() => _viewModel.OnEndOfLine();
}
