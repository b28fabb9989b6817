/*
 * A production batch known only by its Id, which stock movements can point to.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class ProductionBatch : IEntity
{
    public Guid? Id { get; set; }
}
