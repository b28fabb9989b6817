/*
 * Wraps a product unit with its quantity; the unit setter keeps UOM and UOMId in step, and
 * New(entity) creates one.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductUomModel : BaseEntityModel<ProductUom, ProductUomModel>
{
    public ProductUomModel()
    {
    }

    public ProductUomModel(ProductUom productUom) : base(productUom)
    {
    }

    public UOM? UOM { get => Entity.UOM; set => Set(Entity.UOM, value, v => { Entity.UOM = v; Entity.UOMId = v?.Id; }); }
    public decimal Quantity { get => Entity.Quantity; set => Set(Entity.Quantity, value, v => Entity.Quantity = v); }
}
