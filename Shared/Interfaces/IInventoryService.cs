/*
 * Reads stock by InventoryFilter: current levels per product, location, lot and pallet, or the
 * movements that make them up.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Data.Models;

namespace Shared.Interfaces;

public interface IInventoryService
{
    Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter filter);

    Task<List<StockMovement>> GetStockHistoryAsync(InventoryFilter filter);
}
