/*
 * Checks how supplier receipts, entries and returns draw on a confirmed supplier order and change
 * stock. OrderAsync saves the supplier and a confirmed RF order with two lines, 100 and 50.
 * Receipt builds a draft document whose single line points at one order line and books a quantity
 * in lot L1 into Pavilion. OfferedAsync lists the order-line quantities still offered for receipt
 * from this supplier in the default series, and StockAsync lists stock by location name.
 */
using Shared.Data.Configurations;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Interfaces;
using static Shared.Tests.DocumentTests;

namespace Shared.Tests;

public class SupplierDocumentTests : IDisposable
{
    private readonly TestDatabase _db = new();
    /// <summary>
    /// The id is fixed per test so that the order, the receipts and the offered-orders query all
    /// refer to one supplier.
    /// </summary>
    private readonly Guid _supplierId = Guid.NewGuid();

    public void Dispose() => _db.Dispose();

    private IDocumentService Documents => _db.Get<IDocumentService>();

    private async Task<(Product Egg, Document Order)> OrderAsync()
    {
        await _db.Get<ISupplierService>().SaveAsync(new Supplier { Id = _supplierId, Code = "F1", Name = "Fornecedor", Active = true });
        var egg = await AddProductAsync(_db, "OVO", ProductType.RawEggId);
        var order = NewDocument("RF", "confirmed", new DocumentLine { ProductId = egg.Id, Quantity = 100 }, new DocumentLine { ProductId = egg.Id, Quantity = 50 });
        order.SupplierId = _supplierId;
        return (egg, await Documents.SaveDocumentAsync(order));
    }

    /// <summary>
    /// orderLine is an index into the saved order's lines; the receipt line records that line's id
    /// as its origin.
    /// </summary>
    private Document Receipt(string typeCode, Product egg, Document order, int orderLine, decimal quantity)
    {
        var line = Line(egg, new DocumentLineAllocation { Product = egg, Quantity = quantity, Lot = new Lot { Code = "L1", Product = egg } });
        (line.OriginDocumentId, line.OriginDocumentLineId) = (order.Id, order.DocumentLines![orderLine].Id);
        var receipt = NewDocument(typeCode, "draft", line);
        (receipt.DestinationLocationId, receipt.SupplierId) = (Pavilion, _supplierId);
        return receipt;
    }

    private async Task<List<(string Location, decimal Quantity)>> StockAsync() =>
        (await _db.Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter())).Select(l => (l.Location!.Name, l.Quantity)).ToList();

    private async Task<List<decimal>> OfferedAsync() =>
        (await Documents.GetOrdersToReceiveAsync(SeriesConfiguration.DefaultId, _supplierId)).SelectMany(d => d.DocumentLines!).Select(l => l.Quantity).ToList();

    [Fact]
    public async Task A_receipt_takes_lines_of_a_confirmed_order_that_are_offered_no_more_and_finishing_it_puts_the_stock_in()
    {
        var (egg, order) = await OrderAsync();
        Assert.Equal([100m, 50m], await OfferedAsync());

        // Taking 90 against the 100 line stops that line being offered at all, which leaves only
        // the 50 line.
        var receipt = await Documents.SaveDocumentAsync(Receipt("RM", egg, order, 0, 90));
        Assert.Equal([50m], await OfferedAsync());

        // Finishing the receipt books its 90 into Pavilion.
        await Documents.SetDocumentStatusAsync(receipt.Id!.Value, "finished");
        Assert.Equal([("Pavilhão 1", 90m)], await StockAsync());
    }

    [Fact]
    public async Task A_return_of_part_of_a_finished_receipt_is_a_DF_document_that_takes_that_part_out()
    {
        var (egg, order) = await OrderAsync();
        var receipt = Receipt("RM", egg, order, 0, 90);
        // The receipt is saved already finished, so its stock is in before the return.
        receipt.DocumentStatusId = DocumentStatusConfiguration.IdOf("finished");
        receipt = await Documents.SaveDocumentAsync(receipt);

        var allocation = receipt.DocumentLines![0].DocumentLineAllocations![0];
        // Quantities to return are keyed by allocation id. Returning 30 of the 90 gives a DF
        // document for the supplier and leaves 60 in stock.
        var refund = await Documents.ReturnToSupplierAsync(receipt.Id!.Value, new() { [allocation.Id!.Value] = 30 });

        Assert.Equal(("DFA000001", _supplierId, 30m), (refund.Barcode, refund.SupplierId!.Value, refund.DocumentLines!.Single().Quantity));
        Assert.Equal([("Pavilhão 1", 60m)], await StockAsync());
    }

    [Theory]
    [InlineData(76)]
    [InlineData(-1)]
    [InlineData(0)]
    public async Task A_return_needs_quantities_within_those_received_less_those_already_returned(decimal quantity)
    {
        // After 15 of a 90 receipt are returned, 75 stay returnable. So 76 fails by one, and 0 and
        // -1 fail as not positive.
        var (egg, order) = await OrderAsync();
        var receipt = await Documents.SaveDocumentAsync(Receipt("RM", egg, order, 0, 90));
        var allocationId = receipt.DocumentLines![0].DocumentLineAllocations![0].Id!.Value;
        await Documents.ReturnToSupplierAsync(receipt.Id!.Value, new() { [allocationId] = 15 });

        await Assert.ThrowsAsync<InvalidOperationException>(() => Documents.ReturnToSupplierAsync(receipt.Id!.Value, new() { [allocationId] = quantity }));
        // Three documents remain: the order, the receipt and the first return. This shows the
        // rejected return saved nothing.
        Assert.Equal(3, (await Documents.GetAllAsync()).Count);
        Assert.Equal(75m, (await Documents.GetReturnableQuantitiesAsync(receipt.Id!.Value))[allocationId]);
    }

    [Fact]
    public async Task A_finished_supplier_entry_puts_in_the_stock_it_counts_of_the_order_lines_it_takes()
    {
        var (egg, order) = await OrderAsync();
        // An SI entry taking 48 against the 50 line removes that line from the offer, and once
        // saved finished it books 48.
        var entry = Receipt("SI", egg, order, 1, 48);
        entry.DocumentStatusId = DocumentStatusConfiguration.IdOf("finished");
        await Documents.SaveDocumentAsync(entry);

        Assert.Equal([100m], await OfferedAsync());
        Assert.Equal([("Pavilhão 1", 48m)], await StockAsync());
    }
}
