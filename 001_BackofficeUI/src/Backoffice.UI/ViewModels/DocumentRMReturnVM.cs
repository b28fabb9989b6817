/*
 * The user enters a quantity per allocation and Save sends them all to ReturnToSupplierAsync in
 * one call. LoadAsync must run first, because Lines starts empty and Save sends only what Lines
 * holds. RequestClose is raised after a successful save or on cancel; a failure shows an error and
 * leaves the screen open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

/// <summary>Quantities of a finished document's allocations to give back to its supplier; Save records them as a DF document.</summary>
public partial class DocumentRMReturnVM(IDocumentService documentService, IMessageDialogManager messageDialogManager, Document document) : ObservableObject
{
    public event Action? RequestClose;

    public string Title => $"Devolução a fornecedor de {document.Barcode}";

    [ObservableProperty]
    private List<ReturnLine> lines = [];

    /// <summary>The document's allocations, each with what is left to return of it.</summary>
    public async Task LoadAsync()
    {
        var returnable = await documentService.GetReturnableQuantitiesAsync(document.Id!.Value);
        // Allocations with no Id are skipped, because their Id keys the return; an allocation
        // missing from returnable shows 0.
        Lines = document.DocumentLines!.SelectMany(l => l.DocumentLineAllocations!.Where(a => a.Id != null)
            .Select(a => new ReturnLine(l, a, returnable.GetValueOrDefault(a.Id!.Value)))).ToList();
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // Every line is sent, including those left at 0; a repeated allocation Id makes
            // ToDictionary throw, and that error is shown below.
            var refund = await documentService.ReturnToSupplierAsync(document.Id!.Value, Lines.ToDictionary(l => l.Allocation.Id!.Value, l => l.Quantity));
            // The message reports the barcode of the DF document that was created.
            messageDialogManager.Show($"Devolução {refund.Barcode} registada.", "Sucesso", MessageDialogButton.OK, MessageDialogIcon.Success);
            RequestClose?.Invoke();
        }
        catch (Exception e)
        {
            messageDialogManager.ShowError(e.Message, "Devolução a fornecedor");
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();

    public class ReturnLine(DocumentLine line, DocumentLineAllocation allocation, decimal returnable)
    {
        public DocumentLine Line => line;

        public DocumentLineAllocation Allocation => allocation;

        public decimal Returnable => returnable;

        /// <summary>
        /// Starts at 0 until the user types a quantity.
        /// </summary>
        public decimal Quantity { get; set; }
    }
}
