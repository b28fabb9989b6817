using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Configurations;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Interfaces;

namespace Shared.Tests;

public class ProductTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private IProductService Products => _db.Get<IProductService>();

    public void Dispose() => _db.Dispose();

    private Task<Product> Save(string reference, Guid typeId, bool active = true)
        => Products.SaveAsync(new Product
        {
            Reference = reference, Name = "Artigo " + reference, ProductTypeId = typeId, UOMId = UOM.BaseUnitId,
            ActivityStatusId = active ? ActivityStatus.ActiveId : new("00000005-0000-0000-0000-000000000002"),
        });

    [Fact]
    public async Task Search_honours_the_filters_the_search_windows_pass()
    {
        var box = await Save("CX1", ProductType.PackingMaterialId);
        await Save("CX2", ProductType.PackingMaterialId);
        await Save("CX3", ProductType.PackingMaterialId, active: false);
        await Save("OV1", ProductType.RawEggId);
        var filter = new ProductFilter { ActivityStatusId = ActivityStatus.ActiveId, ProductTypeIds = [ProductType.ConsumableId, ProductType.PackingMaterialId], ExcludedIds = [box.Id!.Value] };

        var found = await Products.SearchAsync(null, filter, ["UOM"]);

        Assert.Equal(["CX2"], found.Select(p => p.Reference));
        Assert.NotNull(found[0].UOM);
        Assert.Equal(["OV1"], (await Products.SearchAsync("ov", null)).Select(p => p.Reference));
    }

    [Fact]
    public async Task Search_at_a_location_keeps_the_products_in_stock_there()
    {
        var inStock = await Save("A1", ProductType.RawEggId);
        var usedUp = await Save("A2", ProductType.RawEggId);
        var store = new Guid("00000013-0000-0000-0000-000000000003");
        await using (var context = await _db.Get<IDbContextFactory<BackofficeDbContext>>().CreateDbContextAsync())
        {
            context.AddRange(
                new StockMovement { Id = Guid.NewGuid(), ProductId = inStock.Id, LocationId = store, Quantity = 5 },
                new StockMovement { Id = Guid.NewGuid(), ProductId = usedUp.Id, LocationId = store, Quantity = 5 },
                new StockMovement { Id = Guid.NewGuid(), ProductId = usedUp.Id, LocationId = store, Quantity = -5 });
            await context.SaveChangesAsync();
        }

        var found = await Products.SearchAsync(null, null, null, new Location { Id = store });

        Assert.Equal(["A1"], found.Select(p => p.Reference));
    }
}
