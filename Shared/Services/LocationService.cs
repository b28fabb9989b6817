/*
 * Lists locations. Each filter field narrows the query only when it has a value, and the result is
 * sorted by name. The filter is applied on the inherited Include query before the single database
 * round trip.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class LocationService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<Location>(contextFactory, entityEventStore), ILocationService
{
    public async Task<List<Location>> GetAllAsync(LocationFilter? filter = null, string[]? includes = null, bool tracking = true)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = Include(context.Set<Location>(), includes);
        // A null filter, or one whose fields are all null, returns every location.
        if (filter?.HasStock is { } hasStock)
            query = query.Where(l => l.HasStock == hasStock);
        if (filter?.ParentId is { } parentId)
            query = query.Where(l => l.ParentId == parentId);
        if (filter?.CanStoreFinishedProducts is { } canStore)
            query = query.Where(l => l.CanStoreFinishedProducts == canStore);
        if (filter?.CanSupplyProductionComponents is { } canSupply)
            query = query.Where(l => l.CanSupplyProductionComponents == canSupply);
        query = query.OrderBy(l => l.Name);
        // Tracking is on by default. Passing false adds AsNoTracking, and the context is disposed
        // on return either way.
        return await (tracking ? query : query.AsNoTracking()).ToListAsync();
    }
}
