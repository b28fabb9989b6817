/*
 * One row of stock on hand: a quantity of a product at a location, per lot, pallet and unit of
 * measure.
 */
using Shared.Data.Entities;

namespace Shared.Data.Models;

public class StockLevel
{
    public Product? Product { get; set; }
    public Location? Location { get; set; }
    public Lot? Lot { get; set; }
    public HandlingUnit? HandlingUnit { get; set; }
    public UOM? UOM { get; set; }
    public decimal Quantity { get; set; }
}
