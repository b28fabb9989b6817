/*
 * Hosts ProductDetailVM and keeps the egg-size list box and the view model's SelectedEggSizes in
 * step in both directions, because the list's selection is not bound.
 */
using System.Windows.Controls;
using Backoffice.UI.ViewModels;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ProductDetailWindow : BackofficeWindow
{
    private readonly ProductDetailVM _viewModel;
    /// <summary>
    /// Set while one side is being copied to the other. Each copy raises the other side's change
    /// event, and without the flag that echo would rewrite the collection being copied from.
    /// </summary>
    private bool _syncingEggSizes;

    public ProductDetailWindow(Guid? productId = null)
    {
        InitializeComponent();
        _viewModel = new ProductDetailVM(productId);
        _viewModel.RequestClose += Close;
        _viewModel.SelectedEggSizes.CollectionChanged += (_, _) => ShowSelectedEggSizes();
        DataContext = _viewModel;
    }

    /// <summary>The egg-size list shows the VM's SelectedEggSizes (ListBox.SelectedItems cannot be bound).</summary>
    private void ShowSelectedEggSizes()
    {
        if (_syncingEggSizes)
            return;
        _syncingEggSizes = true;
        EggSizesList.SelectedItems.Clear();
        foreach (var eggSize in _viewModel.SelectedEggSizes)
            EggSizesList.SelectedItems.Add(eggSize);
        _syncingEggSizes = false;
    }

    private void EggSizesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingEggSizes)
            return;
        _syncingEggSizes = true;
        foreach (EggSize eggSize in e.RemovedItems)
            _viewModel.SelectedEggSizes.Remove(eggSize);
        foreach (EggSize eggSize in e.AddedItems)
            _viewModel.SelectedEggSizes.Add(eggSize);
        // Marks the product as changed, because no binding carries this selection to the model.
        _viewModel.ProductModel.IsChanged = true;
        _syncingEggSizes = false;
    }
}
