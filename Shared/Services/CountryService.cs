/*
 * Country service using the shared EntityService behaviour, with Name as its order key instead of
 * the inherited one.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class CountryService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<Country>(contextFactory, entityEventStore), ICountryService
{
    protected override string OrderKey => nameof(Country.Name);
}
