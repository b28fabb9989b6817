/*
 * One component of a bill of materials: product, unit and quantity, tied to its BOM through BOMId.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class BOMLine : IEntity
{
    public Guid? Id { get; set; }
    public Guid? BOMId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public decimal Quantity { get; set; }
}
