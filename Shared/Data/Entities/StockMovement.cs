/*
 * One stock entry or exit written by DocumentService: a quantity of a product, lot and pallet
 * counted at one location, with the from and to locations of the whole move and the document and
 * allocation that caused it.
 */
using Data.Entities.Enums;
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class StockMovement : IEntity
{
    public Guid? Id { get; set; }
    public DateTime Date { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? LotId { get; set; }
    public Lot? Lot { get; set; }
    public Guid? HandlingUnitId { get; set; }
    public HandlingUnit? HandlingUnit { get; set; }
    public Guid? LocationId { get; set; }
    public Location? Location { get; set; }
    public Guid? FromLocationId { get; set; }
    public Location? FromLocation { get; set; }
    public Guid? ToLocationId { get; set; }
    public Location? ToLocation { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public decimal Quantity { get; set; }
    public Guid? DocumentId { get; set; }
    public Document? Document { get; set; }
    public Guid? DocumentLineAllocationId { get; set; }
    public DocumentLineAllocation? DocumentLineAllocation { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public ProductionBatch? ProductionBatch { get; set; }
    /// <summary>
    /// Derived from the sign of Quantity: negative reads Outbound, zero or positive Inbound, so -5
    /// is Outbound and 0 is Inbound.
    /// </summary>
    public StockMovementDirection Direction => Quantity < 0 ? StockMovementDirection.Outbound : StockMovementDirection.Inbound;
}
