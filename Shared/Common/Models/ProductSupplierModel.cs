/*
 * Wraps a product's link to one supplier; setting Supplier writes SupplierId too, and the base's
 * New(entity) creates one through the entity constructor.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductSupplierModel : BaseEntityModel<ProductSupplier, ProductSupplierModel>
{
    public ProductSupplierModel()
    {
    }

    public ProductSupplierModel(ProductSupplier productSupplier) : base(productSupplier)
    {
    }

    public Supplier? Supplier { get => Entity.Supplier; set => Set(Entity.Supplier, value, v => { Entity.Supplier = v; Entity.SupplierId = v?.Id; }); }
}
