/*
 * Hosts BOMLineDetailVM for one bill-of-materials line, with the given product ids excluded.
 */
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class BOMLineDetailDialog : BackofficeWindow
{
    public BOMLine? Result;

    public BOMLineDetailDialog(List<Guid> excludedProductIds, BOMLine? bomLine = null)
    {
        InitializeComponent();
        var viewModel = new BOMLineDetailVM(excludedProductIds, bomLine);
        viewModel.RequestClose += (hasResult, result) =>
        {
            // Result is set before DialogResult, because setting DialogResult closes the dialog.
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
    }
}
