/*
 * Wraps one allocation of a document line: the product, quantity, unit and lot moved, and where it
 * goes from and to by location and handling unit. Every reference setter writes both the object
 * and its Id, so the copy GetEntity makes carries matching pairs.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class DocumentLineAllocationModel : EntityModel<DocumentLineAllocation>
{
    /// <summary>
    /// Starts on a new empty entity through the base's parameterless constructor.
    /// </summary>
    public DocumentLineAllocationModel()
    {
    }

    public DocumentLineAllocationModel(DocumentLineAllocation allocation) : base(allocation)
    {
    }

    public Product? Product
    {
        get => Entity.Product;
        set => Set(Entity.Product, value, v => { Entity.Product = v; Entity.ProductId = v?.Id; });
    }

    public decimal Quantity
    {
        get => Entity.Quantity;
        set => Set(Entity.Quantity, value, v => Entity.Quantity = v);
    }

    public UOM? UOM
    {
        get => Entity.UOM;
        set => Set(Entity.UOM, value, v => { Entity.UOM = v; Entity.UOMId = v?.Id; });
    }

    public Lot? Lot
    {
        get => Entity.Lot;
        set => Set(Entity.Lot, value, v => { Entity.Lot = v; Entity.LotId = v?.Id; });
    }

    /// <summary>
    /// Origin and destination are independent pairs; setting one side never touches the other, and
    /// null clears both the object and its Id.
    /// </summary>
    public Location? OriginLocation
    {
        get => Entity.OriginLocation;
        set => Set(Entity.OriginLocation, value, v => { Entity.OriginLocation = v; Entity.OriginLocationId = v?.Id; });
    }

    public Location? DestinationLocation
    {
        get => Entity.DestinationLocation;
        set => Set(Entity.DestinationLocation, value, v => { Entity.DestinationLocation = v; Entity.DestinationLocationId = v?.Id; });
    }

    public HandlingUnit? OriginHandlingUnit
    {
        get => Entity.OriginHandlingUnit;
        set => Set(Entity.OriginHandlingUnit, value, v => { Entity.OriginHandlingUnit = v; Entity.OriginHandlingUnitId = v?.Id; });
    }

    public HandlingUnit? DestinationHandlingUnit
    {
        get => Entity.DestinationHandlingUnit;
        set => Set(Entity.DestinationHandlingUnit, value, v => { Entity.DestinationHandlingUnit = v; Entity.DestinationHandlingUnitId = v?.Id; });
    }
}
