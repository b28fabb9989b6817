/*
 * Loads handling units for a list of ids in one query, sorted by identifier, on a context that is
 * opened and disposed per call.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class HandlingUnitService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<HandlingUnit>(contextFactory, entityEventStore), IHandlingUnitService
{
    public async Task<List<HandlingUnit>> GetByIdsAsync(List<Guid> ids)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Ids with no matching row are skipped, an empty list gives an empty result, and a
        // duplicate id still yields its unit once.
        return await context.Set<HandlingUnit>().Where(h => ids.Contains(h.Id!.Value)).OrderBy(h => h.HandlingUnitIdentifier).ToListAsync();
    }
}
