/*
 * Both print methods first load the document and the report file. They then give the report
 * renderer a dictionary keyed by data-set name: "Document" with a single page, or "PalletLabel"
 * with one label per identifier given. Lists become newline-joined strings, and quantities use the
 * format 0.###.
 */
using Reporting.Interfaces;
using Shared.Common.Dtos.Print;
using Shared.Data.Entities;
using Shared.Interfaces;
using Shared.Util;

namespace Shared.Client.Services;

/// <summary>Prints a document and its pallet labels: reads the document, builds each page's data and hands it to the report renderer.</summary>
public class DocumentPrintingService(IDocumentService documentService, IReportFileService reportFileService, IReportManager reportManager)
{
    public async Task PrintDocument(Guid documentId, string printerName, Guid? reportFileId, int copies)
    {
        // Throws if the document or the report file is not found, and nothing is printed.
        var (document, reportFile) = await LoadAsync(documentId, reportFileId);
        var address = document.DeliveryCustomerAddress;
        // Each line holds the reference, the description (or the product name when the description
        // is null), the quantity and the unit code. For example, 2.5 prints as 2.5 and 1.23456 as
        // 1.235; missing parts print empty, and DeliveryAddress is empty when there is no address.
        var page = new DocumentPrintDto
        {
            DocumentType = document.DocumentType?.Description ?? "",
            Barcode = document.Barcode,
            Date = document.Date,
            CustomerName = document.Customer?.Name ?? "",
            CustomerVatNumber = document.Customer?.VatNumber ?? "",
            DeliveryAddress = address == null ? "" : $"{address.Address}, {address.PostalCode} {address.City}",
            CarrierName = document.Carrier?.Name ?? "",
            Lines = string.Join("\n", document.DocumentLines!.Select(l => $"{l.Product?.Reference}  {l.Description ?? l.Product?.Name}  {l.Quantity:0.###} {l.UOM?.Code}"))
        };
        await reportManager.Print(reportFile, new() { ["Document"] = new List<DocumentPrintDto> { page } }, printerName, copies);
    }

    /// <summary>One label per handling unit, with what the document's allocations put on it.</summary>
    public async Task PrintPalletLabels(Guid documentId, string printerName, Guid? reportFileId, int copies, List<string> handlingUnitIdentifiers)
    {
        var (document, reportFile) = await LoadAsync(documentId, reportFileId);
        // A line with null allocations adds nothing, and allocations with no destination handling
        // unit are left out.
        var allocations = document.DocumentLines!.SelectMany(l => l.DocumentLineAllocations ?? []).Where(a => a.DestinationHandlingUnit != null).ToList();
        var labels = handlingUnitIdentifiers.Select(identifier =>
        {
            // Identifiers are matched by exact, case-sensitive string equality.
            var onUnit = allocations.Where(a => a.DestinationHandlingUnit!.HandlingUnitIdentifier == identifier).ToList();
            // An identifier with no matching allocation still gets a label, with Quantity 0 and no
            // lines. Allocations of 10 and 5 on the same unit give Quantity 15 and two lines.
            return new HandlingUnitPrintDto
            {
                HandlingUnitIdentifier = identifier,
                DocumentBarcode = document.Barcode,
                DocumentDate = document.Date,
                CustomerName = document.Customer?.Name ?? "",
                Quantity = onUnit.Sum(a => a.Quantity),
                Lines = string.Join("\n", onUnit.Select(a => $"{a.Product?.Reference}  {a.Product?.Name}  Lote {a.Lot?.Code}  {a.Quantity:0.###} {a.UOM?.Code}"))
            };
        }).ToList();
        await reportManager.Print(reportFile, new() { ["PalletLabel"] = labels }, printerName, copies);
    }

    /// <summary>
    /// Both prints use the same includes; the document is read first, then the report file.
    /// </summary>
    private async Task<(Document, ReportFile)> LoadAsync(Guid documentId, Guid? reportFileId)
        => (await documentService.FindByIdAsync(documentId, DocumentUtil.DocumentEXIncludes) ?? throw new InvalidOperationException("Documento não encontrado"),
            await reportFileService.FindByIdAsync(reportFileId, true) ?? throw new InvalidOperationException("Relatório não encontrado"));
}
