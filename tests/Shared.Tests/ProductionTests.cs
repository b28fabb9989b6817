/*
 * Checks that finished documents become stock levels. One test moves a lot between two locations;
 * the other runs a production order that consumes its BOM and produces into a new lot. Stock comes
 * in through ReceiveAsync, and documents are built with the NewDocument and Line helpers of
 * DocumentTests. LevelsAsync reads every level back as location name, reference, lot code and
 * quantity, sorted by location name so the asserts can list them in a fixed order.
 */
using Shared.Common.Models;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Interfaces;
using static Shared.Tests.DocumentTests;

namespace Shared.Tests;

public class ProductionTests : IDisposable
{
    /// <summary>
    /// This product type is given to the product that the production order makes.
    /// </summary>
    private static readonly Guid PackagedEggId = new("00000004-0000-0000-0000-000000000003");

    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    private async Task<Location> LocationAsync(Guid id) => (await _db.Get<ILocationService>().FindByIdAsync(id))!;

    private async Task<List<(string Location, string Product, string? Lot, decimal Quantity)>> LevelsAsync() =>
        (await _db.Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter()))
        .Select(l => (l.Location!.Name, l.Product!.Reference, l.Lot?.Code, l.Quantity)).OrderBy(l => l.Name).ToList();

    /// <summary>
    /// Books a quantity into the Pavilion location through a finished RM document, in the given lot
    /// or in none.
    /// </summary>
    private async Task ReceiveAsync(Product product, decimal quantity, Lot? lot) =>
        await _db.Get<IDocumentService>().SaveDocumentAsync(NewDocument("RM", "finished",
            Line(product, new DocumentLineAllocation { Product = product, Quantity = quantity, DestinationLocationId = Pavilion, Lot = lot })));

    [Fact]
    public async Task A_stock_movement_moves_a_lot_between_locations_and_keeps_the_total()
    {
        var egg = await AddProductAsync(_db, "OVO", ProductType.GradedEggId);
        await ReceiveAsync(egg, 100, new Lot { Code = "L1", Product = egg });
        // Exactly one lot must exist for the product, the one the receipt created from the L1
        // stub. Its stored entity is then used by the movement.
        var lot = Assert.Single(await _db.Get<ILotService>().GetAllAsync(new LotFilter { ProductId = egg.Id }));

        var movement = new DocumentModel(NewDocument("MS", "finished")) { OriginLocation = await LocationAsync(Pavilion), DestinationLocation = await LocationAsync(Warehouse) };
        var line = new DocumentLineModel { Product = egg, Quantity = 40 };
        // The allocation names the lot and both locations. 40 of the 100 received in L1 leave
        // Pavilion, so 60 stay and 40 arrive.
        line.DocumentLineAllocations.Add(new DocumentLineAllocationModel
            { Product = egg, Quantity = 40, UOM = line.UOM, Lot = lot, OriginLocation = movement.OriginLocation, DestinationLocation = movement.DestinationLocation });
        movement.DocumentLines.Add(line);
        await _db.Get<IDocumentService>().SaveDocumentAsync(movement.GetEntity());

        Assert.Equal([("Armazém", "OVO", "L1", 40m), ("Pavilhão 1", "OVO", "L1", 60m)], await LevelsAsync());
    }

    [Fact]
    public async Task A_finished_production_order_consumes_its_bom_and_puts_its_product_in_its_lot()
    {
        var box = await AddProductAsync(_db, "CX", ProductType.PackingMaterialId);
        var eggs = await AddProductAsync(_db, "EMB", PackagedEggId);
        var bom = await _db.Get<IBOMService>().SaveAsync(new BOM { ProductId = eggs.Id, Name = "Caixa", Lines = [new() { ProductId = box.Id, UOMId = UOM.BaseUnitId, Quantity = 2 }] });
        await ReceiveAsync(box, 100, null);

        // The BOM is reloaded with each line's Product and unit included, because OrderLine below
        // takes l.Product! from every line.
        bom = (await _db.Get<IBOMService>().FindByIdAsync(bom.Id!.Value, "Lines.Product.UOM", "Lines.UOM"))!;
        DocumentLine OrderLine(DocumentLineType type, Product product, decimal quantity, Lot? lot) => new()
        {
            DocumentLineType = type, Product = product, UOMId = UOM.BaseUnitId, Quantity = quantity,
            DocumentLineAllocations = [new() { Product = product, UOMId = UOM.BaseUnitId, Quantity = quantity, Lot = lot }],
        };
        // Each BOM line becomes a planned consumption of its quantity times the 5 produced, so 2
        // boxes x 5 = 10. The production line puts 5 into a new lot P1 of the finished product lot
        // type.
        var order = NewDocument("OP", "finished", [.. bom.Lines!.Select(l => OrderLine(DocumentLineType.DocumentLinePlannedConsumption, l.Product!, l.Quantity * 5, null)),
            OrderLine(DocumentLineType.DocumentLineProduction, eggs, 5, new Lot { Code = "P1", LotTypeId = LotType.FinishedProductId, ProductId = eggs.Id })]);
        order.OriginLocationId = Pavilion;
        order.DestinationLocationId = Warehouse;
        order.ProductId = eggs.Id;
        order.BOMId = bom.Id;
        await _db.Get<IDocumentService>().SaveDocumentAsync(order);

        // Consuming 10 of the 100 boxes leaves 90 at the origin, and the 5 produced sit in lot P1
        // at the destination.
        Assert.Equal([("Armazém", "EMB", "P1", 5m), ("Pavilhão 1", "CX", null, 90m)], await LevelsAsync());
        Assert.Equal(LotType.FinishedProductId, Assert.Single(await _db.Get<ILotService>().GetAllAsync(new LotFilter { ProductId = eggs.Id })).LotTypeId);
    }
}
