/*
 * Ties a code to a product through ProductId; products hold these in Product.PackSpecProducts.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class PackSpecProduct : IEntity
{
    public Guid? Id { get; set; }
    public Guid? ProductId { get; set; }
    public string Code { get; set; } = string.Empty;
}
