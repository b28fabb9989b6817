/*
 * Exposes the inherited entity service for EggGrader through IEggGraderService and adds no members
 * of its own.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class EggGraderService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<EggGrader>(contextFactory, entityEventStore), IEggGraderService
{
}
