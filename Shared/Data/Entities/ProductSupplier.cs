/*
 * Links a product to one supplier, with the unit of measure used for that supplier.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class ProductSupplier : IEntity
{
    public Guid? Id { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
}
