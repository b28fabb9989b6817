/*
 * Links a product to a handling unit type, with a decimal Quantity for that pairing.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class ProductHandlingUnitTypeMapping : IEntity
{
    public Guid? Id { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? HandlingUnitTypeId { get; set; }
    public HandlingUnitType? HandlingUnitType { get; set; }
    public decimal Quantity { get; set; }
}
