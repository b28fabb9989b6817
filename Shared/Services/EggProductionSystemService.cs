/*
 * Exposes the inherited entity service for EggProductionSystem through IEggProductionSystemService
 * and adds no members of its own.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class EggProductionSystemService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<EggProductionSystem>(contextFactory, entityEventStore), IEggProductionSystemService
{
}
