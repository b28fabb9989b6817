/*
 * An egg producer code held under a supplier, by SupplierId.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class SupplierLayingHouse : IEntity
{
    public Guid? Id { get; set; }
    public Guid? SupplierId { get; set; }
    public string? EggProducerCode { get; set; }
}
