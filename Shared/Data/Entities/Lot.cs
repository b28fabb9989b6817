/*
 * A lot of one product with its code, lot type, series, optional trade lot, egg origin data and
 * dates.
 */
using Shared.Data.Common;
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class Lot : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public Guid? LotTypeId { get; set; }
    public LotType? LotType { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? TradeLotId { get; set; }
    public TradeLot? TradeLot { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public string? EggProducerCode { get; set; }
    /// <summary>
    /// All three dates are nullable; the seeded raw-egg lot type marks production and best-before
    /// dates Hidden and the lay date Required.
    /// </summary>
    public DateTime? LayDate { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? BestBeforeDate { get; set; }
    /// <summary>
    /// Same five requirement fields as LotType, one per egg or date field above, stored on each lot
    /// rather than read through LotType.
    /// </summary>
    public PropertyRequirement EggProductionSystemRequirement { get; set; }
    public PropertyRequirement EggProducerCodeRequirement { get; set; }
    public PropertyRequirement LayDateRequirement { get; set; }
    public PropertyRequirement ProductionDateRequirement { get; set; }
    public PropertyRequirement BestBeforeDateRequirement { get; set; }
}
