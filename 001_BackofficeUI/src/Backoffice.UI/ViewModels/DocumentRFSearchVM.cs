using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

/// <summary>The supplier's orders still to receive, without the lines already assigned; Confirm returns the selected order with its chosen lines.</summary>
public partial class DocumentRFSearchVM : ObservableObject
{
    public event Action<bool, Document?>? RequestClose;

    public ObservableCollection<Document> Documents { get; } = [];

    [ObservableProperty]
    private Document? selectedDocument;

    [ObservableProperty]
    private List<SelectableItem<DocumentLine>> lines = [];

    public DocumentRFSearchVM(IDocumentService documentService, Guid seriesId, Guid supplierId, Dictionary<Guid, List<Guid>> assignedData)
    {
        _ = LoadAsync(documentService.GetOrdersToReceiveAsync(seriesId, supplierId), assignedData);
    }

    private async Task LoadAsync(Task<List<Document>> orders, Dictionary<Guid, List<Guid>> assignedData)
    {
        foreach (var order in await orders)
        {
            var assigned = assignedData.GetValueOrDefault(order.Id!.Value) ?? [];
            order.DocumentLines = order.DocumentLines!.Where(l => !assigned.Contains(l.Id!.Value)).ToList();
            if (order.DocumentLines.Count > 0)
                Documents.Add(order);
        }
        SelectedDocument = Documents.FirstOrDefault();
    }

    partial void OnSelectedDocumentChanged(Document? value) => Lines = value?.DocumentLines!.Select(l => new SelectableItem<DocumentLine>(l, true)).ToList() ?? [];

    [RelayCommand]
    private void Confirm()
    {
        var chosen = Lines.Where(l => l.IsSelected).Select(l => l.Item).ToList();
        if (SelectedDocument != null && chosen.Count > 0)
            RequestClose?.Invoke(true, new Document { Id = SelectedDocument.Id, Barcode = SelectedDocument.Barcode, DocumentLines = chosen });
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false, null);
}
