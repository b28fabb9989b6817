/*
 * Describes a kind of lot and, through PropertyRequirement, whether each lot property (production
 * system, producer code, lay, production and best-before dates) is hidden, optional or required
 * for lots of that kind.
 */
using Shared.Data.Common;
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class LotType : IEntity
{
    /// <summary>
    /// Fixed Id of one lot type, for code to compare against.
    /// </summary>
    public static readonly Guid FinishedProductId = new("00000003-0000-0000-0000-000000000002");

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public PropertyRequirement EggProductionSystemRequirement { get; set; }
    public PropertyRequirement EggProducerCodeRequirement { get; set; }
    public PropertyRequirement LayDateRequirement { get; set; }
    public PropertyRequirement ProductionDateRequirement { get; set; }
    public PropertyRequirement BestBeforeDateRequirement { get; set; }
}
