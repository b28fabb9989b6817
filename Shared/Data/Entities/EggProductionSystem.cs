/*
 * A production system row, code and name, that lots reference.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class EggProductionSystem : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
