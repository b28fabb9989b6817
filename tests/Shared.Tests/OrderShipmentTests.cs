/*
 * Tests the order-to-shipment flow and the per-type index. An EC order is offered by
 * GetOrdersToShipAsync only once confirmed. An EX shipment built from one of its lines removes
 * that line from the offer. Finishing the shipment empties the stock, and canceling it offers the
 * line again. The second test pages EC documents with search and sort through
 * GetPaginatedByTypeAsync.
 */
using Shared.Common.Models;
using Shared.Data.Common;
using Shared.Data.Configurations;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Interfaces;
using Shared.Util;
using static Shared.Tests.DocumentTests;

namespace Shared.Tests;

public class OrderShipmentTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task A_confirmed_order_is_shipped_from_its_lines_and_the_shipped_pallet_leaves_the_stock()
    {
        var documents = _db.Get<IDocumentService>();
        var egg = await AddProductAsync(_db, "OVO", ProductType.GradedEggId);
        var box = await AddProductAsync(_db, "CX", ProductType.PackingMaterialId);
        // A finished receipt puts 100 eggs on PAL0001 in Warehouse, so the shipment has stock to
        // take.
        var receipt = await documents.SaveDocumentAsync(NewDocument("RM", "finished", Line(egg, new DocumentLineAllocation
        {
            Product = egg, Quantity = 100, DestinationLocationId = Warehouse, Lot = new Lot { Code = "L1", Product = egg },
            DestinationHandlingUnit = new HandlingUnit { HandlingUnitIdentifier = "PAL0001" },
        })));
        var customerId = (await _db.Get<ICustomerService>().SaveAsync(new Customer { Code = "C1", Name = "Cliente", Active = true })).Id!.Value;
        // Line with no allocations gives quantity 0, so both order lines are set to 100 before
        // saving.
        var order = NewDocument("EC", "draft", Line(egg), Line(box));
        order.CustomerId = customerId;
        order.DocumentLines!.ForEach(l => l.Quantity = 100);
        order = await documents.SaveDocumentAsync(order);
        Task<List<Document>> OrdersToShip() => documents.GetOrdersToShipAsync(SeriesConfiguration.DefaultId, customerId);
        // A draft order is not offered for shipping.
        Assert.Empty(await OrdersToShip());

        await documents.SetDocumentStatusAsync(order.Id!.Value, "confirmed");
        var offered = Assert.Single(await OrdersToShip());
        var line = (await documents.FindByIdAsync(order.Id.Value, DocumentUtil.DocumentECIncludes))!.DocumentLines![0];
        var shipment = new DocumentModel(NewDocument("EX", "draft")) { OriginLocation = new Location { Id = Warehouse } };
        // A placeholder line links the shipment to the order as its origin document.
        shipment.DocumentLines.Add(new DocumentLineModel { DocumentLineType = DocumentLineType.PlaceholderIN, OriginDocument = order });
        (line.OrderedQuantity, line.Quantity, line.OriginDocumentId, line.OriginDocumentLineId, line.Id) = (line.Quantity, 0, order.Id, line.Id, null);
        var shipped = new DocumentLineModel(line) { Quantity = 100 };
        var pallet = receipt.DocumentLines![0].DocumentLineAllocations![0];
        // The shipped allocation takes the whole receipt pallet by reusing its lot and handling
        // unit.
        shipped.DocumentLineAllocations.Add(new DocumentLineAllocationModel { Product = egg, Quantity = 100, Lot = pallet.Lot, OriginHandlingUnit = pallet.DestinationHandlingUnit });
        shipment.DocumentLines.Add(shipped);
        var saved = await documents.SaveDocumentAsync(shipment.GetEntity());

        Assert.Equal(["OVO", "CX"], offered.DocumentLines!.Select(l => l.Product!.Reference));
        // Once the draft shipment is saved, only CX is still offered. The order itself keeps both
        // lines, and stock is untouched while the shipment is a draft.
        Assert.Equal(["CX"], (await OrdersToShip()).Single().DocumentLines!.Select(l => l.Product!.Reference));
        Assert.Equal(2, (await documents.FindByIdAsync(order.Id.Value, "DocumentLines"))!.DocumentLines!.Count);
        Assert.NotEmpty(await _db.Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter()));

        var finished = (await documents.FindByIdAsync(saved.Id!.Value, DocumentUtil.DocumentEXIncludes))!;
        finished.DocumentStatus = await _db.Get<IDocumentStatusService>().FindByCodeAsync("finished");
        await documents.SaveDocumentAsync(finished);

        // Finishing the shipment removes all 100 eggs, so no stock level remains.
        Assert.Empty(await _db.Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter()));

        await documents.SetDocumentStatusAsync(saved.Id.Value, "canceled");

        // Canceling the shipment offers the shipped line again, alongside CX.
        Assert.Equal(2, (await OrdersToShip()).Single().DocumentLines!.Count);
    }

    [Fact]
    public async Task The_index_pages_the_documents_of_one_type_with_search_and_sort()
    {
        var documents = _db.Get<IDocumentService>();
        // The EX document has its own counter, so the three EC documents are numbered ECA000001 to
        // ECA000003.
        foreach (var type in new[] { "EC", "EX", "EC", "EC" })
            await documents.SaveDocumentAsync(NewDocument(type, "draft"));
        // All documents share today's date, so the barcode criterion decides the order.
        List<OrderCriterion<Document>> byDateAndBarcode = [new(d => d.Date, SortDirection.Descending), new(d => d.Barcode, SortDirection.Ascending)];

        // A null search and an empty one both mean no search. The lowercase "a000002" matches
        // ECA000002, so the search ignores case.
        var first = await documents.GetPaginatedByTypeAsync("EC", 1, 2, null, byDateAndBarcode, ["DocumentStatus"]);
        var last = await documents.GetPaginatedByTypeAsync("EC", -1, 2, "", byDateAndBarcode);
        var found = await documents.GetPaginatedByTypeAsync("EC", 1, 2, "a000002", byDateAndBarcode);

        Assert.Equal((1, 2, "draft"), (first.CurrentPage, first.TotalPages, first.Items[0].DocumentStatus!.Code));
        Assert.Equal(["ECA000001", "ECA000002"], first.Items.Select(d => d.Barcode));
        // Page -1 resolves to the last page, which holds only ECA000003.
        Assert.Equal((2, "ECA000003"), (last.CurrentPage, Assert.Single(last.Items).Barcode));
        Assert.Equal("ECA000002", Assert.Single(found.Items).Barcode);
    }
}
