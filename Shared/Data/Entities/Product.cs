/*
 * Holds a product's catalogue data: reference, name, an Id and navigation pair for each
 * classification (type, unit, status, stock tracking and the egg attributes), purchase and sale
 * flags, per-property requirements, and the child collections that belong to it. Each reference is
 * kept both as a nullable Id and as an optional loaded object, so either may be set without the
 * other.
 */
using Shared.Data.Common;
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class Product : IEntity
{
    public Guid? Id { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid? ProductTypeId { get; set; }
    public ProductType? ProductType { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? ActivityStatusId { get; set; }
    public ActivityStatus? ActivityStatus { get; set; }
    public Guid? StockTrackingTypeId { get; set; }
    public StockTrackingType? StockTrackingType { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? EggGradeId { get; set; }
    public EggGrade? EggGrade { get; set; }
    public Guid? EggSizeId { get; set; }
    public EggSize? EggSize { get; set; }
    public Guid? EggDefectId { get; set; }
    public EggDefect? EggDefect { get; set; }
    public bool CanBePurchased { get; set; }
    public bool CanBeSold { get; set; }
    /// <summary>
    /// The same five requirements as on LotType, held here per product.
    /// </summary>
    public PropertyRequirement EggProductionSystemRequirement { get; set; }
    public PropertyRequirement EggProducerCodeRequirement { get; set; }
    public PropertyRequirement LayDateRequirement { get; set; }
    public PropertyRequirement ProductionDateRequirement { get; set; }
    public PropertyRequirement BestBeforeDateRequirement { get; set; }
    /// <summary>
    /// Each child list starts empty, yet being nullable it may still be set to null.
    /// </summary>
    public List<BOM>? BOMs { get; set; } = [];
    public List<ProductSupplier>? ProductSuppliers { get; set; } = [];
    public List<ProductUom>? ProductUoms { get; set; } = [];
    public List<ProductHandlingUnitTypeMapping>? ProductHandlingUnitTypeMappings { get; set; } = [];
    public List<PackSpecProduct>? PackSpecProducts { get; set; } = [];
    public List<ProductPackaging>? ProductPackagings { get; set; } = [];
    public List<ProductEggSizeMapping>? ProductEggSizeMappings { get; set; } = [];
}
