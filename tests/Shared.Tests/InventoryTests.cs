/*
 * Tests stock levels and history as they follow document status. Finishing a receipt puts a pallet
 * into Pavilion, and a finished transfer splits it. Canceling the transfer restores it. A
 * production order followed by a shipment traces one lot. LevelsAsync flattens levels to (location
 * name, lot, pallet, quantity) but, unlike GuideTests, keeps the service's own order, so the
 * expected lists follow that order.
 */
using Data.Entities.Enums;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Interfaces;
using static Shared.Tests.DocumentTests;

namespace Shared.Tests;

public class InventoryTests : IDisposable
{
    private static readonly Guid PalletTypeId = new("00000006-0000-0000-0000-000000000001");

    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    private async Task<List<(string Location, string? Lot, string? Pallet, decimal Quantity)>> LevelsAsync(InventoryFilter filter) =>
        (await _db.Get<IInventoryService>().GetStockLevelsAsync(filter))
        .Select(l => (l.Location!.Name, l.Lot?.Code, l.HandlingUnit?.HandlingUnitIdentifier, l.Quantity)).ToList();

    [Fact]
    public async Task Finishing_a_document_moves_its_quantities_and_canceling_it_undoes_them()
    {
        var documents = _db.Get<IDocumentService>();
        var egg = await AddProductAsync(_db, "OVO", ProductType.GradedEggId);
        // The receipt is saved as a draft, so no stock exists until its status changes.
        var receipt = await documents.SaveDocumentAsync(NewDocument("RM", "draft", Line(egg, new DocumentLineAllocation
        {
            Product = egg, Quantity = 100, DestinationLocationId = Pavilion, Lot = new Lot { Code = "L1", Product = egg },
            DestinationHandlingUnit = new HandlingUnit { HandlingUnitIdentifier = "PAL0001", HandlingUnitTypeId = PalletTypeId },
        })));
        Assert.Empty(await LevelsAsync(new InventoryFilter()));

        await documents.SetDocumentStatusAsync(receipt.Id!.Value, "finished");
        // The lot and pallet of the returned receipt are reused by the transfer, so it takes from
        // the same lot and pallet the receipt created.
        var received = receipt.DocumentLines![0].DocumentLineAllocations![0];
        // The transfer is saved directly as finished. Its destination pallet is also given
        // "PAL0001", yet it is stored as PAL0002, while the source keeps 100 - 40 = 60.
        var transfer = await documents.SaveDocumentAsync(NewDocument("GT", "finished", Line(egg, new DocumentLineAllocation
        {
            Product = egg, Quantity = 40, OriginLocationId = Pavilion, DestinationLocationId = Warehouse, Lot = received.Lot,
            OriginHandlingUnit = received.DestinationHandlingUnit,
            DestinationHandlingUnit = new HandlingUnit { HandlingUnitIdentifier = "PAL0001", HandlingUnitTypeId = PalletTypeId },
        })));

        // An empty LotCode filters nothing here, so both pallets are listed.
        Assert.Equal([("Armazém", "L1", "PAL0002", 40m), ("Pavilhão 1", "L1", "PAL0001", 60m)], await LevelsAsync(new InventoryFilter { LotCode = "" }));
        Assert.Equal([("Armazém", "L1", "PAL0002", 40m)], await LevelsAsync(new InventoryFilter { LocationId = Warehouse, ProductId = egg.Id, LotCode = "L1" }));
        // A lot code that matches nothing returns no levels.
        Assert.Empty(await LevelsAsync(new InventoryFilter { LotCode = "L2" }));

        // Canceling the finished transfer reverses its movements. The pallet goes back to 100, and
        // the PAL0002 row no longer appears, even at zero.
        await documents.SetDocumentStatusAsync(transfer.Id!.Value, "canceled");

        Assert.Equal([("Pavilhão 1", "L1", "PAL0001", 100m)], await LevelsAsync(new InventoryFilter()));
    }

    [Fact]
    public async Task A_lot_is_traced_from_its_production_to_its_shipment()
    {
        var documents = _db.Get<IDocumentService>();
        var box = await AddProductAsync(_db, "CX", ProductType.PackingMaterialId);
        var eggs = await AddProductAsync(_db, "EMB", new Guid("00000004-0000-0000-0000-000000000003"));
        // The production order consumes 10 boxes from Pavilion and produces 6 units of lot T1. The
        // produced allocation has no destination, so it takes the document's DestinationLocationId
        // set below.
        var production = NewDocument("OP", "finished",
            Line(box, new DocumentLineAllocation { Product = box, Quantity = 10, OriginLocationId = Pavilion }),
            Line(eggs, new DocumentLineAllocation { Product = eggs, Quantity = 6, Lot = new Lot { Code = "T1", Product = eggs } }));
        production.DestinationLocationId = Warehouse;
        // Line leaves the line type unset, so the types are assigned here.
        production.DocumentLines![0].DocumentLineType = DocumentLineType.DocumentLinePlannedConsumption;
        production.DocumentLines[1].DocumentLineType = DocumentLineType.DocumentLineProduction;
        production = await documents.SaveDocumentAsync(production);
        var shipment = NewDocument("EX", "finished", Line(eggs, new DocumentLineAllocation { Product = eggs, Quantity = 6, OriginLocationId = Warehouse, Lot = new Lot { Code = "T1", Product = eggs } }));
        // The shipment is dated a day after the production.
        shipment.Date = DateTime.Today.AddDays(1);
        shipment = await documents.SaveDocumentAsync(shipment);

        // Only one finished-product lot matches "T", and its trade lot code must be T1.
        var lot = Assert.Single(await _db.Get<ILotService>().GetAllAsync(new LotFilter { LotTypeId = LotType.FinishedProductId, TradeLotCodeSearch = "T" }, include: ["TradeLot"]));
        var inventory = _db.Get<IInventoryService>();
        // IncludeVirtual adds movements to and from virtual locations, such as the "Produção" rows
        // asserted below.
        var history = await inventory.GetStockHistoryAsync(new InventoryFilter { LotCode = "T1", ProductId = eggs.Id, IncludeVirtual = true });
        var consumption = (await inventory.GetStockHistoryAsync(new InventoryFilter { DocumentId = production.Id, IncludeVirtual = true }))
            .Where(m => m.Direction == StockMovementDirection.Outbound && m.ToLocation!.IsVirtual);

        Assert.Equal("T1", lot.TradeLot!.Code);
        // Barcode order puts the EX shipment before the OP production, then quantity order gives
        // -6 before +6. Lot T1 is produced into Armazém, moved through Produção, and shipped out
        // again.
        Assert.Equal([(shipment.Barcode, "Armazém", -6m), (production.Barcode, "Produção", -6m), (production.Barcode, "Armazém", 6m)],
            history.Select(m => (m.Document!.Barcode, m.Location!.Name, m.Quantity)).OrderBy(m => m.Barcode).ThenBy(m => m.Quantity));
        // The box consumption is the single outbound movement to a virtual location: 10 taken from
        // Pavilhão 1.
        Assert.Equal(("CX", "Pavilhão 1", -10m), consumption.Select(m => (m.Product!.Reference, m.FromLocation!.Name, m.Quantity)).Single());
        // The eggs net to zero and are not listed. Only the boxes remain, at -10 and with no lot
        // or pallet.
        Assert.Equal([("Pavilhão 1", null, null, -10m)], await LevelsAsync(new InventoryFilter()));
    }
}
