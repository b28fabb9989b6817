/*
 * Checks supplier saving with laying houses and product types, supplier search, and the supplier
 * validator. The supplier is saved with its children, reloaded with SupplierUtil.Includes, changed
 * and saved again. The second reload shows whether the removed children are gone.
 */
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Interfaces;
using Shared.Util;

namespace Shared.Tests;

public class SupplierTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private ISupplierService Suppliers => _db.Get<ISupplierService>();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Supplier_is_saved_with_product_types_and_laying_houses_and_read_back()
    {
        var model = new SupplierModel { Code = "F1", Name = "Quinta", Active = true };
        model.SupplierLayingHouses.Add(new SupplierLayingHouseModel { EggProducerCode = "2PT1234" });
        model.SupplierLayingHouses.Add(new SupplierLayingHouseModel { EggProducerCode = "2PT5678" });
        var supplier = model.GetEntity();
        // Product types are attached to the entity directly, not through the model.
        supplier.SupplierProductTypes = [new() { ProductTypeId = ProductType.RawEggId }, new() { ProductTypeId = ProductType.PackingMaterialId }];
        var id = (await Suppliers.SaveAsync(supplier)).Id!.Value;

        var loaded = new SupplierModel((await Suppliers.FindByIdAsync(id, SupplierUtil.Includes))!);
        // Removing one laying house, then replacing the two product types with one, checks that
        // the resave deletes the dropped children.
        loaded.SupplierLayingHouses.Remove(loaded.SupplierLayingHouses.Single(h => h.EggProducerCode == "2PT1234"));
        var changed = loaded.GetEntity();
        changed.SupplierProductTypes = [new() { ProductTypeId = ProductType.RawEggId, SupplierId = id }];
        await Suppliers.SaveAsync(changed);

        var reloaded = (await Suppliers.FindByIdAsync(id, SupplierUtil.Includes))!;
        Assert.Equal(["2PT5678"], reloaded.SupplierLayingHouses!.Select(h => h.EggProducerCode));
        Assert.Equal([ProductType.RawEggId], reloaded.SupplierProductTypes!.Select(t => t.ProductTypeId!.Value));
        // The code lookup finds the same supplier through F1.
        Assert.Equal(id, (await Suppliers.FindByCodeAsync("F1"))!.Id);
    }

    [Fact]
    public async Task Search_honours_active_and_product_types()
    {
        await Suppliers.SaveAsync(new Supplier { Code = "F1", Name = "Quinta", Active = true, SupplierProductTypes = [new() { ProductTypeId = ProductType.RawEggId }] });
        await Suppliers.SaveAsync(new Supplier { Code = "F2", Name = "Cartões", Active = true, SupplierProductTypes = [new() { ProductTypeId = ProductType.PackingMaterialId }] });
        await Suppliers.SaveAsync(new Supplier { Code = "F3", Name = "Antiga", Active = false, SupplierProductTypes = [new() { ProductTypeId = ProductType.RawEggId }] });

        // F2 fails the product type filter and F3 fails the active filter, which leaves F1. Its
        // product types come back through the SupplierProductTypes include.
        var found = await Suppliers.SearchAsync(null, new SupplierFilter { Active = true, ProductTypeIds = [ProductType.RawEggId] }, ["SupplierProductTypes"]);

        Assert.Equal(["F1"], found.Select(s => s.Code));
        Assert.Single(found[0].SupplierProductTypes!);
        // Lowercase "cart" matches the name "Cartões", so the text search ignores case and matches
        // part of a name.
        Assert.Equal(["F2"], (await Suppliers.SearchAsync("cart")).Select(s => s.Code));
    }

    /// <summary>
    /// A name of one space is rejected just like an empty code.
    /// </summary>
    [Theory]
    [InlineData("F1", "Quinta", true)]
    [InlineData("", "Quinta", false)]
    [InlineData("F1", " ", false)]
    public void Supplier_needs_code_and_name(string code, string name, bool valid)
        => Assert.Equal(valid, new SupplierValidator().Validate(new Supplier { Code = code, Name = name }).IsValid);
}
