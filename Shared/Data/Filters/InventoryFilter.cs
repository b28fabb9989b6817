/*
 * Criteria passed to IInventoryService for stock levels and history: location, product, product
 * types, pallet, document, lot code, and an IncludeVirtual flag.
 */
namespace Shared.Data.Filters;

public class InventoryFilter
{
    public Guid? LocationId { get; set; }
    public Guid? ProductId { get; set; }
    public List<Guid>? ProductTypeIds { get; set; }
    public Guid? HandlingUnitId { get; set; }
    public Guid? DocumentId { get; set; }
    public string? LotCode { get; set; }
    public bool IncludeVirtual { get; set; }
}
