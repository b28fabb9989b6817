/*
 * Criteria for ILocationService.GetAllAsync: a parent location and three optional flags on stock
 * and production use.
 */
namespace Shared.Data.Filters;

public class LocationFilter
{
    public Guid? ParentId { get; set; }
    public bool? HasStock { get; set; }
    public bool? CanStoreFinishedProducts { get; set; }
    public bool? CanSupplyProductionComponents { get; set; }
}
