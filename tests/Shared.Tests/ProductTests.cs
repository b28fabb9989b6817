/*
 * Checks the product service, its seeded lookups and the product validators. xUnit builds a new
 * instance for each test, so the TestDatabase field gives every test its own seeded file, and
 * Dispose deletes that file afterwards. Most tests save products through the Save helper, read
 * them back through IProductService and compare references, ids or quantities. The validator tests
 * use no database.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Interfaces;
using Shared.Util;

namespace Shared.Tests;

public class ProductTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private IProductService Products => _db.Get<IProductService>();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Saves a bare product on the base unit and names it from its reference, so CX1 becomes
    /// "Artigo CX1". With active false it takes a fixed status id instead of
    /// ActivityStatus.ActiveId, which gives the search test a product that an active-only filter
    /// must drop.
    /// </summary>
    private Task<Product> Save(string reference, Guid typeId, bool active = true)
        => Products.SaveAsync(new Product
        {
            Reference = reference, Name = "Artigo " + reference, ProductTypeId = typeId, UOMId = UOM.BaseUnitId,
            ActivityStatusId = active ? ActivityStatus.ActiveId : new("00000005-0000-0000-0000-000000000002"),
        });

    [Fact]
    public async Task Product_is_saved_with_its_children_read_back_and_loses_a_removed_child()
    {
        // These two are saved first because the BOM and packaging lines below refer to their ids.
        var box = await Save("CX1", ProductType.PackingMaterialId);
        var label = await Save("ET1", ProductType.ConsumableId);
        var supplier = await _db.Get<ISupplierService>().SaveAsync(new Supplier { Code = "F1", Name = "Cartões" });
        var kg = (await _db.Get<IUOMService>().FindByCodeAsync("KG"))!;
        // Unit and type are stubs that carry only an Id. GetEntity turns the model, with its
        // alternative unit, supplier link, BOM and packaging, into one Product for a single
        // SaveAsync.
        var model = new ProductModel { Reference = "OV12", Name = "Ovos M x12", UOM = new UOM { Id = UOM.BaseUnitId }, ProductType = new ProductType { Id = ProductType.GradedEggId } };
        model.ProductUoms.Add(new ProductUomModel { UOM = kg, Quantity = 16 });
        model.ProductSuppliers.Add(new ProductSupplierModel { Supplier = supplier });
        model.BOMs.Add(new BOMModel(new BOM { Name = "Caixa", Lines = [new() { ProductId = box.Id, UOMId = UOM.BaseUnitId, Quantity = 1 }, new() { ProductId = label.Id, UOMId = UOM.BaseUnitId, Quantity = 2 }] }));
        model.ProductPackagings.Add(new ProductPackagingModel(new ProductPackaging { Name = "Palete", ProductPackagingLines = [new() { ProductId = box.Id, UOMId = UOM.BaseUnitId, Quantity = 80 }] }));
        var id = (await Products.SaveAsync(model.GetEntity())).Id!.Value;

        // EditIncludes has to load the nested navigations read below, such as each alternative
        // unit's UOM and each BOM line's Product. Reading Code or Reference off one that was not
        // loaded would throw on the null-forgiving access.
        var loaded = new ProductModel((await Products.FindByIdAsync(id, ProductUtil.EditIncludes))!);
        Assert.Equal("KG", loaded.ProductUoms.Single().UOM!.Code);
        Assert.Equal("Cartões", loaded.ProductSuppliers.Single().Supplier!.Name);
        // Sorting the references makes the check independent of the order the lines load in.
        Assert.Equal(["CX1", "ET1"], loaded.BOMs.Single().Lines.Select(l => l.Product!.Reference).Order());
        Assert.Equal(80, loaded.ProductPackagings.Single().ProductPackagingLines.Single().Quantity);
        // Removing the label line from the loaded model and saving again checks that a save
        // deletes a child the entity no longer holds.
        loaded.BOMs.Single().Lines.Remove(loaded.BOMs.Single().Lines.First(l => l.Product!.Id == label.Id));
        await Products.SaveAsync(loaded.GetEntity());

        var reloaded = (await Products.FindByIdAsync(id, ProductUtil.EditIncludes))!;
        // Only the box line survives, yet the BOM keeps its name and the alternative unit stays
        // single. This shows the resave neither lost nor duplicated the children it did not touch.
        Assert.Equal([box.Id], reloaded.BOMs!.Single().Lines!.Select(l => l.ProductId));
        Assert.Equal("Caixa", reloaded.BOMs!.Single().Name);
        Assert.Single(reloaded.ProductUoms!);
    }

    [Fact]
    public async Task Reference_lookup_finds_only_the_exact_reference()
    {
        // OV1 is a prefix of OV10, so the lookup must match whole references: OV1 finds only its
        // own product, and OV, a prefix of both, finds none.
        var product = await Save("OV1", ProductType.RawEggId);
        await Save("OV10", ProductType.RawEggId);

        Assert.Equal(product.Id, (await Products.FindByReferenceAsync("OV1"))!.Id);
        Assert.Null(await Products.FindByReferenceAsync("OV"));
    }

    [Fact]
    public async Task Seed_holds_the_lookups_the_product_screen_relies_on()
    {
        var productTypes = await _db.Get<IProductTypeService>().GetAllAsync(["LotType"]);
        var uoms = await _db.Get<IUOMService>().GetAllAsync();

        // Each of the five named product types must have a lot type, which is loaded through the
        // LotType include above.
        Assert.All(["rawegg", "gradedegg", "packagedegg", "consumable", "packingmaterial"], code => Assert.NotNull(productTypes.Single(t => t.Code == code).LotType));
        Assert.Contains(productTypes, t => t.LotType!.Code == "custom");
        Assert.Equal(PropertyRequirement.Required, productTypes.Single(t => t.Code == "rawegg").LotType!.EggProductionSystemRequirement);
        Assert.Equal(["lot", "quantity"], (await _db.Get<IStockTrackingTypeService>().GetAllAsync()).Select(t => t.Code).Order());
        Assert.Contains(await _db.Get<IEggGradeService>().GetAllAsync(), g => g.Code == "B");
        Assert.Equal(4, (await _db.Get<IEggSizeService>().GetAllAsync()).Count);
        Assert.Equal(["0", "1", "2", "3"], (await _db.Get<IEggProductionSystemService>().GetAllAsync()).Select(p => p.Code).Order());
        Assert.NotEmpty(await _db.Get<IEggDefectService>().GetAllAsync());
        Assert.NotEmpty(await _db.Get<IActivityStatusService>().GetAllAsync());
        // This passes only if some unit's category differs from the base unit's category.
        Assert.Contains(uoms, u => u.CategoryId != uoms.Single(b => b.Id == UOM.BaseUnitId).CategoryId);
    }

    [Fact]
    public async Task Search_honours_the_filters_the_search_windows_pass()
    {
        var box = await Save("CX1", ProductType.PackingMaterialId);
        await Save("CX2", ProductType.PackingMaterialId);
        await Save("CX3", ProductType.PackingMaterialId, active: false);
        await Save("OV1", ProductType.RawEggId);
        // The filter drops CX1 by id, CX3 as not active and OV1 by type, which leaves CX2. The
        // NotNull check below shows that the UOM include was loaded.
        var filter = new ProductFilter { ActivityStatusId = ActivityStatus.ActiveId, ProductTypeIds = [ProductType.ConsumableId, ProductType.PackingMaterialId], ExcludedIds = [box.Id!.Value] };

        var found = await Products.SearchAsync(null, filter, ["UOM"]);

        Assert.Equal(["CX2"], found.Select(p => p.Reference));
        Assert.NotNull(found[0].UOM);
        // With no filter, lowercase "ov" still matches OV1, so the text match ignores case.
        Assert.Equal(["OV1"], (await Products.SearchAsync("ov", null)).Select(p => p.Reference));
    }

    [Fact]
    public async Task Search_at_a_location_keeps_the_products_in_stock_there()
    {
        var inStock = await Save("A1", ProductType.RawEggId);
        var usedUp = await Save("A2", ProductType.RawEggId);
        var store = new Guid("00000013-0000-0000-0000-000000000003");
        // Movements are written straight through a context, with no document, to give each product
        // stock at one location.
        await using (var context = await _db.Get<IDbContextFactory<BackofficeDbContext>>().CreateDbContextAsync())
        {
            // A1 nets 5, while A2 nets 5 - 5 = 0. The location search keeps the product with
            // positive stock there and drops the one at zero.
            context.AddRange(
                new StockMovement { Id = Guid.NewGuid(), ProductId = inStock.Id, LocationId = store, Quantity = 5 },
                new StockMovement { Id = Guid.NewGuid(), ProductId = usedUp.Id, LocationId = store, Quantity = 5 },
                new StockMovement { Id = Guid.NewGuid(), ProductId = usedUp.Id, LocationId = store, Quantity = -5 });
            await context.SaveChangesAsync();
        }

        var found = await Products.SearchAsync(null, null, null, new Location { Id = store });

        Assert.Equal(["A1"], found.Select(p => p.Reference));
    }

    /// <summary>
    /// Each false row differs from the valid first row in one field: empty reference, empty name,
    /// no product type or no unit.
    /// </summary>
    public static TheoryData<Product, bool> Products_to_validate => new()
    {
        { new Product { Reference = "A", Name = "A", ProductTypeId = ProductType.RawEggId, UOMId = UOM.BaseUnitId }, true },
        { new Product { Reference = "", Name = "A", ProductTypeId = ProductType.RawEggId, UOMId = UOM.BaseUnitId }, false },
        { new Product { Reference = "A", Name = "", ProductTypeId = ProductType.RawEggId, UOMId = UOM.BaseUnitId }, false },
        { new Product { Reference = "A", Name = "A", UOMId = UOM.BaseUnitId }, false },
        { new Product { Reference = "A", Name = "A", ProductTypeId = ProductType.RawEggId }, false },
    };

    [Theory]
    [MemberData(nameof(Products_to_validate))]
    public void Product_needs_reference_name_type_and_unit(Product product, bool valid)
        => Assert.Equal(valid, new ProductValidator().Validate(product).IsValid);

    [Theory]
    [InlineData(true, 1, true)]
    [InlineData(false, 1, false)]
    [InlineData(true, 0, false)]
    public void Alternative_unit_and_bom_line_need_a_unit_and_a_positive_quantity(bool hasUnit, int quantity, bool valid)
    {
        // Both validators must reject the same two cases, a missing unit and a quantity of 0, and
        // accept a unit with quantity 1.
        Guid? unit = hasUnit ? UOM.BaseUnitId : null;
        Assert.Equal(valid, new ProductUomValidator().Validate(new ProductUom { UOMId = unit, Quantity = quantity }).IsValid);
        Assert.Equal(valid, new BomLineValidator().Validate(new BOMLine { ProductId = Guid.NewGuid(), UOMId = unit, Quantity = quantity }).IsValid);
    }

    [Fact]
    public void Bom_line_supplier_link_and_packaging_need_their_product_supplier_and_name()
    {
        // A BOM line without ProductId fails even when it has a unit and a quantity. A packaging
        // name of one space counts as missing.
        Assert.False(new BomLineValidator().Validate(new BOMLine { UOMId = UOM.BaseUnitId, Quantity = 1 }).IsValid);
        Assert.False(new ProductSupplierValidator().Validate(new ProductSupplier()).IsValid);
        Assert.True(new ProductSupplierValidator().Validate(new ProductSupplier { SupplierId = Guid.NewGuid() }).IsValid);
        Assert.False(new ProductPackagingValidator().Validate(new ProductPackaging { Name = " " }).IsValid);
        Assert.True(new ProductPackagingValidator().Validate(new ProductPackaging { Name = "Palete" }).IsValid);
    }
}
