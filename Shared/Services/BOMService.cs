/*
 * BOM service with only the shared EntityService behaviour, built over the context factory and the
 * entity event store.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class BOMService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<BOM>(contextFactory, entityEventStore), IBOMService
{
}
