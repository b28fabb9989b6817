/*
 * Lists lots by type, by product and by a search within the trade lot code. Each condition applies
 * only when it is set, and the result is sorted by lot code.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class LotService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<Lot>(contextFactory, entityEventStore), ILotService
{
    /// <summary>The lots of the type and product given; with a search text, those whose trade lot code contains it.</summary>
    public async Task<List<Lot>> GetAllAsync(LotFilter filter, string[]? include = null)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = Include(context.Set<Lot>(), include);
        if (filter.LotTypeId is { } lotTypeId)
            query = query.Where(l => l.LotTypeId == lotTypeId);
        if (filter.ProductId is { } productId)
            query = query.Where(l => l.ProductId == productId);
        // A blank or whitespace-only search is ignored. Otherwise it is trimmed, so " A1 " matches
        // codes containing "A1". Lots with no trade lot do not match.
        if (!string.IsNullOrWhiteSpace(filter.TradeLotCodeSearch))
            query = query.Where(l => l.TradeLot!.Code.Contains(filter.TradeLotCodeSearch.Trim()));
        return await query.OrderBy(l => l.Code).ToListAsync();
    }
}
