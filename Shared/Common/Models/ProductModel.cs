/*
 * Wraps a product for editing together with six child collections: suppliers, units, bills of
 * materials, packagings, handling unit type mappings and pack specs. The constructor turns each
 * entity list into models, treating a missing list as empty, and GetEntity turns each model
 * collection back into a fresh list on the copy. Because it derives from BaseEntityModel,
 * ProductModel.New(entity) builds one through the constructor that takes a Product.
 */
using System.Collections.ObjectModel;
using Shared.Data.Entities;
using Shared.Data.Enums;

namespace Shared.Common.Models;

public class ProductModel : BaseEntityModel<Product, ProductModel>
{
    /// <summary>
    /// Chains to the Product constructor, so a new product also gets its six collections built,
    /// empty.
    /// </summary>
    public ProductModel() : this(new Product())
    {
    }

    public ProductModel(Product product) : base(product)
    {
        // The ?? [] means a null list gives an empty collection, so GetEntity writes an empty list
        // rather than null: a product loaded without ProductUoms comes back with ProductUoms = [].
        ProductSuppliers = Children((product.ProductSuppliers ?? []).Select(x => new ProductSupplierModel(x)));
        ProductUoms = Children((product.ProductUoms ?? []).Select(x => new ProductUomModel(x)));
        BOMs = Children((product.BOMs ?? []).Select(x => new BOMModel(x)));
        ProductPackagings = Children((product.ProductPackagings ?? []).Select(x => new ProductPackagingModel(x)));
        ProductHandlingUnitTypeMappings = Children((product.ProductHandlingUnitTypeMappings ?? []).Select(x => new ProductHandlingUnitTypeMappingModel(x)));
        PackSpecProducts = Children((product.PackSpecProducts ?? []).Select(x => new PackSpecProductModel(x)));
    }

    public string Reference { get => Entity.Reference; set => Set(Entity.Reference, value, v => Entity.Reference = v); }
    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }
    public bool CanBePurchased { get => Entity.CanBePurchased; set => Set(Entity.CanBePurchased, value, v => Entity.CanBePurchased = v); }
    public bool CanBeSold { get => Entity.CanBeSold; set => Set(Entity.CanBeSold, value, v => Entity.CanBeSold = v); }

    /// <summary>
    /// Each reference setter writes the object and its Id together; assigning null clears both, so
    /// clearing EggSize leaves EggSizeId null.
    /// </summary>
    public ActivityStatus? ActivityStatus { get => Entity.ActivityStatus; set => Set(Entity.ActivityStatus, value, v => { Entity.ActivityStatus = v; Entity.ActivityStatusId = v?.Id; }); }
    public ProductType? ProductType { get => Entity.ProductType; set => Set(Entity.ProductType, value, v => { Entity.ProductType = v; Entity.ProductTypeId = v?.Id; }); }
    public UOM? UOM { get => Entity.UOM; set => Set(Entity.UOM, value, v => { Entity.UOM = v; Entity.UOMId = v?.Id; }); }
    public StockTrackingType? StockTrackingType { get => Entity.StockTrackingType; set => Set(Entity.StockTrackingType, value, v => { Entity.StockTrackingType = v; Entity.StockTrackingTypeId = v?.Id; }); }
    public EggGrade? EggGrade { get => Entity.EggGrade; set => Set(Entity.EggGrade, value, v => { Entity.EggGrade = v; Entity.EggGradeId = v?.Id; }); }
    public EggSize? EggSize { get => Entity.EggSize; set => Set(Entity.EggSize, value, v => { Entity.EggSize = v; Entity.EggSizeId = v?.Id; }); }
    public EggDefect? EggDefect { get => Entity.EggDefect; set => Set(Entity.EggDefect, value, v => { Entity.EggDefect = v; Entity.EggDefectId = v?.Id; }); }
    public EggProductionSystem? EggProductionSystem { get => Entity.EggProductionSystem; set => Set(Entity.EggProductionSystem, value, v => { Entity.EggProductionSystem = v; Entity.EggProductionSystemId = v?.Id; }); }

    /// <summary>
    /// The requirement properties are stored as they are, with no Id to keep in step.
    /// </summary>
    public PropertyRequirement EggProductionSystemRequirement { get => Entity.EggProductionSystemRequirement; set => Set(Entity.EggProductionSystemRequirement, value, v => Entity.EggProductionSystemRequirement = v); }
    public PropertyRequirement EggProducerCodeRequirement { get => Entity.EggProducerCodeRequirement; set => Set(Entity.EggProducerCodeRequirement, value, v => Entity.EggProducerCodeRequirement = v); }
    public PropertyRequirement LayDateRequirement { get => Entity.LayDateRequirement; set => Set(Entity.LayDateRequirement, value, v => Entity.LayDateRequirement = v); }
    public PropertyRequirement ProductionDateRequirement { get => Entity.ProductionDateRequirement; set => Set(Entity.ProductionDateRequirement, value, v => Entity.ProductionDateRequirement = v); }
    public PropertyRequirement BestBeforeDateRequirement { get => Entity.BestBeforeDateRequirement; set => Set(Entity.BestBeforeDateRequirement, value, v => Entity.BestBeforeDateRequirement = v); }

    /// <summary>
    /// Get-only: editors change these by adding or removing items, not by replacing the collection.
    /// </summary>
    public ObservableCollection<ProductSupplierModel> ProductSuppliers { get; }
    public ObservableCollection<ProductUomModel> ProductUoms { get; }
    public ObservableCollection<BOMModel> BOMs { get; }
    public ObservableCollection<ProductPackagingModel> ProductPackagings { get; }
    public ObservableCollection<ProductHandlingUnitTypeMappingModel> ProductHandlingUnitTypeMappings { get; }
    public ObservableCollection<PackSpecProductModel> PackSpecProducts { get; }

    public override Product GetEntity()
    {
        // The base copy still points at the wrapped entity's original lists; each is replaced
        // below with entities built from the current models, so added or removed items show up in
        // the result.
        var product = base.GetEntity();
        // Each child in the result is a new object from the child's GetEntity, though it still
        // refers to the same Supplier, UOM and other referenced entities.
        product.ProductSuppliers = ProductSuppliers.Select(x => x.GetEntity()).ToList();
        product.ProductUoms = ProductUoms.Select(x => x.GetEntity()).ToList();
        product.BOMs = BOMs.Select(x => x.GetEntity()).ToList();
        product.ProductPackagings = ProductPackagings.Select(x => x.GetEntity()).ToList();
        product.ProductHandlingUnitTypeMappings = ProductHandlingUnitTypeMappings.Select(x => x.GetEntity()).ToList();
        product.PackSpecProducts = PackSpecProducts.Select(x => x.GetEntity()).ToList();
        return product;
    }
}
