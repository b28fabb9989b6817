using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Interfaces;
using Shared.Common;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

/// <summary>Picks lines of a confirmed customer order of the series and customer; lines already taken or left out are not offered.</summary>
public partial class DocumentECSearchVM : ObservableObject
{
    public event Action<bool, Document?>? RequestClose;

    [ObservableProperty]
    private List<Document> orders = [];

    [ObservableProperty]
    private Document? selectedOrder;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private List<SelectableItem<DocumentLine>> lines = [];

    public DocumentECSearchVM(Guid seriesId, Guid customerId, Dictionary<Guid, List<Guid>> excludedLineIds, IDocumentService documentService, IMessageDialogManager messageDialogManager)
    {
        _ = LoadAsync(seriesId, customerId, excludedLineIds, documentService, messageDialogManager);
    }

    private async Task LoadAsync(Guid seriesId, Guid customerId, Dictionary<Guid, List<Guid>> excludedLineIds, IDocumentService documentService, IMessageDialogManager messageDialogManager)
    {
        try
        {
            var orders = await documentService.GetOrdersToShipAsync(seriesId, customerId);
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
        Lines = value?.DocumentLines!.Select(l => new SelectableItem<DocumentLine>(l, true)).ToList() ?? [];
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
