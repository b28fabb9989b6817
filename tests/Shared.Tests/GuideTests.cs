/*
 * Tests transport and delivery guides. A GT document with two lot-tracked lines is saved as a
 * draft without touching stock, then finished, which moves its quantities from Pavilion to
 * DepotWarehouse. A second test checks that GR documents are numbered apart from GT. The helpers
 * and ids come from DocumentTests.
 */
using Shared.Common.Models;
using Shared.Data.Configurations;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Interfaces;
using Shared.Util;
using static Shared.Tests.DocumentTests;

namespace Shared.Tests;

public class GuideTests : IDisposable
{
    private static readonly Guid DepotWarehouse = new("00000013-0000-0000-0000-000000000006");

    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Sorting by lot code keeps the expected lists independent of the order the query returns.
    /// </summary>
    private async Task<List<(string? Lot, decimal Quantity)>> LevelsAsync(Guid locationId) =>
        (await _db.Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter { LocationId = locationId }))
        .Select(l => (l.Lot?.Code, l.Quantity)).OrderBy(l => l.Code).ToList();

    [Fact]
    public async Task A_transport_guide_is_saved_with_two_lines_and_their_lots_and_finished_into_stock()
    {
        var documents = _db.Get<IDocumentService>();
        var locations = _db.Get<ILocationService>();
        var model = new DocumentModel(NewDocument("GT", "draft"))
        {
            OriginLocation = await locations.FindByIdAsync(Pavilion), DestinationLocation = await locations.FindByIdAsync(DepotWarehouse),
        };
        foreach (var (reference, lot, quantity) in new[] { ("OVO1", "L1", 10m), ("OVO2", "L2", 20m) })
        {
            var egg = await AddProductAsync(_db, reference, ProductType.RawEggId);
            var line = new DocumentLineModel { Product = egg, Quantity = quantity };
            line.DocumentLineAllocations.Add(new DocumentLineAllocationModel
            {
                Product = egg, Quantity = quantity, UOM = line.UOM, OriginLocation = model.OriginLocation, DestinationLocation = model.DestinationLocation,
                Lot = new Lot { Code = lot, Product = egg, EggProducerCode = "PT0001", LayDate = DateTime.Today },
            });
            model.DocumentLines.Add(line);
        }

        // A draft guide must leave stock unchanged.
        var draft = await documents.SaveDocumentAsync(model.GetEntity());
        Assert.Empty(await LevelsAsync(DepotWarehouse));

        // The draft is reloaded with full includes and its status set to finished, so the second
        // save goes through the same save path as an edit.
        var loaded = new DocumentModel((await documents.FindByIdAsync(draft.Id!.Value, DocumentUtil.DocumentEXIncludes))!)
        {
            DocumentStatus = await _db.Get<IDocumentStatusService>().FindByCodeAsync("finished"),
        };
        var finished = await documents.SaveDocumentAsync(loaded.GetEntity());

        Assert.Equal("GTA000001", finished.Barcode);
        Assert.Equal([("L1", 10m), ("L2", 20m)], await LevelsAsync(DepotWarehouse));
        // Pavilion held nothing before, so finishing the guide leaves negative levels there, and
        // the test expects those levels to be kept.
        Assert.Equal([("L1", -10m), ("L2", -20m)], await LevelsAsync(Pavilion));
        // The lots created inline on the two allocations are stored as two lot rows.
        Assert.Equal(2, (await _db.Get<ILotService>().GetAllAsync()).Count);
    }

    [Fact]
    public async Task A_delivery_guide_is_numbered_apart_from_transport_guides()
    {
        var documents = _db.Get<IDocumentService>();
        var transport = await documents.SaveDocumentAsync(NewDocument("GT", "draft"));
        var delivery = await documents.SaveDocumentAsync(NewDocument("GR", "draft"));
        var second = await documents.SaveDocumentAsync(NewDocument("GR", "draft"));

        // Each type counts from 000001 on its own, whatever order the documents are saved in.
        Assert.Equal(("GTA000001", "GRA000001", "GRA000002"), (transport.Barcode, delivery.Barcode, second.Barcode));
    }
}
