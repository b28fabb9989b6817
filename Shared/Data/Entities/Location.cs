/*
 * A node in the location tree, linked to its parent through ParentId, with flags for stock,
 * finished goods, production supply and virtual places.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class Location : IEntity
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public Location? Parent { get; set; }
    public bool HasStock { get; set; }
    public bool CanStoreFinishedProducts { get; set; }
    public bool CanSupplyProductionComponents { get; set; }
    public bool IsVirtual { get; set; }
    public string? EggProducerCode { get; set; }
}
