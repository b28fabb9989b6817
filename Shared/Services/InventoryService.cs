/*
 * Reads stock movements with their related entities and filters them in the database, then sums
 * them in memory into stock levels. GetStockLevelsAsync builds on GetStockHistoryAsync, so both
 * apply the same filter, including the exclusion of virtual locations. The service takes no event
 * store and only reads.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.Interfaces;

namespace Shared.Services;

/// <summary>Stock as the sum of the stock movements that finished documents write.</summary>
public class InventoryService(IDbContextFactory<BackofficeDbContext> contextFactory) : IInventoryService
{
    /// <summary>The quantity of each product, lot and handling unit in each location, where it is not zero.</summary>
    public async Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter filter)
    {
        // The whole matching history is loaded before grouping, so the cost grows with the number
        // of movements rather than with the number of levels.
        var movements = await GetStockHistoryAsync(filter);
        // Each distinct location, product, lot, handling unit and unit combination forms one
        // level, and a null id counts as a key of its own. The display entities come from the
        // group's first movement. For example, movements of +10, -4 and -6 on one key sum to zero
        // and are dropped, while +10 and -3 give a level of 7.
        return movements.GroupBy(m => (m.LocationId, m.ProductId, m.LotId, m.HandlingUnitId, m.UOMId))
            .Select(g => new StockLevel
            {
                Location = g.First().Location, Product = g.First().Product, Lot = g.First().Lot,
                HandlingUnit = g.First().HandlingUnit, UOM = g.First().UOM, Quantity = g.Sum(m => m.Quantity),
            })
            .Where(l => l.Quantity != 0)
            .OrderBy(l => l.Location?.Name).ThenBy(l => l.Product?.Reference).ThenBy(l => l.Lot?.Code).ThenBy(l => l.HandlingUnit?.HandlingUnitIdentifier)
            .ToList();
    }

    /// <summary>The movements that match the filter, oldest first; those in virtual locations only with IncludeVirtual; an empty lot code means any lot.</summary>
    public async Task<List<StockMovement>> GetStockHistoryAsync(InventoryFilter filter)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var query = context.Set<StockMovement>()
            .Include(m => m.Document).Include(m => m.Product).Include(m => m.Lot).Include(m => m.HandlingUnit).Include(m => m.UOM)
            .Include(m => m.Location).Include(m => m.FromLocation).Include(m => m.ToLocation).Include(m => m.ProductionBatch)
            .AsQueryable();
        // Leaving out virtual locations is the default. The Location navigation inside the query
        // becomes a join in SQL.
        if (!filter.IncludeVirtual)
            query = query.Where(m => !m.Location!.IsVirtual);
        if (filter.LocationId is { } locationId)
            query = query.Where(m => m.LocationId == locationId);
        if (filter.ProductId is { } productId)
            query = query.Where(m => m.ProductId == productId);
        // Once a type list is given, movements of products without a type never match, and an
        // empty list matches nothing.
        if (filter.ProductTypeIds is { } productTypeIds)
            query = query.Where(m => productTypeIds.Contains(m.Product!.ProductTypeId!.Value));
        if (filter.HandlingUnitId is { } handlingUnitId)
            query = query.Where(m => m.HandlingUnitId == handlingUnitId);
        if (filter.DocumentId is { } documentId)
            query = query.Where(m => m.DocumentId == documentId);
        // Only a null or empty lot code skips this filter; a whitespace-only code is compared as
        // it is.
        if (!string.IsNullOrEmpty(filter.LotCode))
            query = query.Where(m => m.Lot!.Code == filter.LotCode);
        // Oldest first comes from Date; the summing in GetStockLevelsAsync does not depend on this
        // order.
        return await query.OrderBy(m => m.Date).ToListAsync();
    }
}
