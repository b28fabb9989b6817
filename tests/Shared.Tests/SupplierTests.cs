using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Interfaces;

namespace Shared.Tests;

public class SupplierTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private ISupplierService Suppliers => _db.Get<ISupplierService>();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Search_honours_active_and_product_types()
    {
        await Suppliers.SaveAsync(new Supplier { Code = "F1", Name = "Quinta", Active = true, SupplierProductTypes = [new() { ProductTypeId = ProductType.RawEggId }] });
        await Suppliers.SaveAsync(new Supplier { Code = "F2", Name = "Cartões", Active = true, SupplierProductTypes = [new() { ProductTypeId = ProductType.PackingMaterialId }] });
        await Suppliers.SaveAsync(new Supplier { Code = "F3", Name = "Antiga", Active = false, SupplierProductTypes = [new() { ProductTypeId = ProductType.RawEggId }] });

        var found = await Suppliers.SearchAsync(null, new SupplierFilter { Active = true, ProductTypeIds = [ProductType.RawEggId] }, ["SupplierProductTypes"]);

        Assert.Equal(["F1"], found.Select(s => s.Code));
        Assert.Single(found[0].SupplierProductTypes!);
        Assert.Equal(["F2"], (await Suppliers.SearchAsync("cart")).Select(s => s.Code));
    }
}
