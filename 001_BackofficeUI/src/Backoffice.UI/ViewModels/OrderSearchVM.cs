/*
 * The constructor starts loading the open orders in the background, trims each order's lines in
 * place and keeps only orders that still have lines. Choosing an order fills Lines with every line
 * ticked. Confirm stays enabled while any line is ticked and hands back a new Document holding
 * only the order's Id, Barcode and ticked lines.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Interfaces;
using Shared.Common;
using Shared.Data.Entities;

namespace Backoffice.UI.ViewModels;

/// <summary>Picks lines of one of the open orders given; lines already taken or left out are not offered; Confirm returns the order with the chosen lines.</summary>
public abstract partial class OrderSearchVM : ObservableObject
{
    public event Action<bool, Document?>? RequestClose;

    [ObservableProperty]
    private List<Document> orders = [];

    [ObservableProperty]
    private Document? selectedOrder;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private List<SelectableItem<DocumentLine>> lines = [];

    protected OrderSearchVM(Task<List<Document>> openOrders, Dictionary<Guid, List<Guid>> excludedLineIds, IMessageDialogManager messageDialogManager)
    {
        // Not awaited, so the constructor returns at once; LoadAsync catches its own errors and
        // shows them.
        _ = LoadAsync(openOrders, excludedLineIds, messageDialogManager);
    }

    private async Task LoadAsync(Task<List<Document>> openOrders, Dictionary<Guid, List<Guid>> excludedLineIds, IMessageDialogManager messageDialogManager)
    {
        try
        {
            var orders = await openOrders;
            foreach (var order in orders)
                order.DocumentLines!.RemoveAll(l => excludedLineIds.GetValueOrDefault(order.Id!.Value)?.Contains(l.Id!.Value) == true);
            Orders = orders.Where(o => o.DocumentLines!.Count > 0).ToList();
        }
        catch (Exception ex)
        {
            messageDialogManager.ShowError(ex.Message, "Erro ao carregar encomendas");
        }
    }

    partial void OnSelectedOrderChanged(Document? value)
    {
        // Clearing the selection gives an empty list, which disables Confirm.
        Lines = value?.DocumentLines!.Select(l => new SelectableItem<DocumentLine>(l, true)).ToList() ?? [];
        // Any change on an item, such as a tick, re-evaluates CanConfirm.
        foreach (var line in Lines)
            line.PropertyChanged += (_, _) => ConfirmCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm() =>
        RequestClose?.Invoke(true, new Document { Id = SelectedOrder!.Id, Barcode = SelectedOrder.Barcode, DocumentLines = Lines.Where(l => l.IsSelected).Select(l => l.Item).ToList() });

    private bool CanConfirm() => Lines.Any(l => l.IsSelected);

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false, null);
}
