/*
 * Wraps a product packaging with its lines as child models; a missing line list becomes an empty
 * collection, and GetEntity puts a fresh list of line copies, in collection order, on the result.
 */
using System.Collections.ObjectModel;
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductPackagingModel : EntityModel<ProductPackaging>
{
    /// <summary>
    /// Builds on a new ProductPackaging, so a new packaging starts with no lines.
    /// </summary>
    public ProductPackagingModel() : this(new ProductPackaging())
    {
    }

    public ProductPackagingModel(ProductPackaging productPackaging) : base(productPackaging)
    {
        ProductPackagingLines = Children((productPackaging.ProductPackagingLines ?? []).Select(l => new ProductPackagingLineModel(l)));
    }

    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }

    public ObservableCollection<ProductPackagingLineModel> ProductPackagingLines { get; }

    public override ProductPackaging GetEntity()
    {
        var productPackaging = base.GetEntity();
        productPackaging.ProductPackagingLines = ProductPackagingLines.Select(l => l.GetEntity()).ToList();
        return productPackaging;
    }
}
