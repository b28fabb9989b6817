/*
 * Wraps one line of a product packaging: which product, in what unit and how many; the product and
 * unit setters write each object together with its Id.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductPackagingLineModel : EntityModel<ProductPackagingLine>
{
    public ProductPackagingLineModel()
    {
    }

    public ProductPackagingLineModel(ProductPackagingLine productPackagingLine) : base(productPackagingLine)
    {
    }

    public Product? Product { get => Entity.Product; set => Set(Entity.Product, value, v => { Entity.Product = v; Entity.ProductId = v?.Id; }); }
    public UOM? UOM { get => Entity.UOM; set => Set(Entity.UOM, value, v => { Entity.UOM = v; Entity.UOMId = v?.Id; }); }
    public decimal Quantity { get => Entity.Quantity; set => Set(Entity.Quantity, value, v => Entity.Quantity = v); }
}
