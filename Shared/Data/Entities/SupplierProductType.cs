/*
 * Links a supplier to one product type, with the type loadable through ProductType.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class SupplierProductType : IEntity
{
    public Guid? Id { get; set; }
    public Guid? SupplierId { get; set; }
    public Guid? ProductTypeId { get; set; }
    public ProductType? ProductType { get; set; }
}
