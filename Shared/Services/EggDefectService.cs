/*
 * Exposes the inherited entity service for EggDefect through IEggDefectService and adds no members
 * of its own.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class EggDefectService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<EggDefect>(contextFactory, entityEventStore), IEggDefectService
{
}
