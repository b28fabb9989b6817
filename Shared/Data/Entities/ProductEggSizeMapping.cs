/*
 * Links a product, by ProductId, to one egg size, with the size loadable through EggSize.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class ProductEggSizeMapping : IEntity
{
    public Guid? Id { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? EggSizeId { get; set; }
    public EggSize? EggSize { get; set; }
}
