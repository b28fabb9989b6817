/*
 * Wraps one mapping of a product to a handling unit type and quantity, edited as a ProductModel
 * child; the type setter also writes its Id.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductHandlingUnitTypeMappingModel(ProductHandlingUnitTypeMapping mapping) : EntityModel<ProductHandlingUnitTypeMapping>(mapping)
{
    public HandlingUnitType? HandlingUnitType { get => Entity.HandlingUnitType; set => Set(Entity.HandlingUnitType, value, v => { Entity.HandlingUnitType = v; Entity.HandlingUnitTypeId = v?.Id; }); }
    public decimal Quantity { get => Entity.Quantity; set => Set(Entity.Quantity, value, v => Entity.Quantity = v); }
}
