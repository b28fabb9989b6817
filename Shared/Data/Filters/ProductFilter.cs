/*
 * Criteria for product queries: activity status, product types, Ids to exclude, and whether a BOM
 * exists.
 */
namespace Shared.Data.Filters;

public class ProductFilter
{
    public Guid? ActivityStatusId { get; set; }
    public List<Guid>? ProductTypeIds { get; set; }
    public List<Guid>? ExcludedIds { get; set; }
    public bool? HasBOM { get; set; }
}
