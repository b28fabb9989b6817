/*
 * Keeps the single company record: reads the first row with its country loaded, or a new empty
 * Company when there is no row, and saves it through the shared SaveAsync.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class CompanyService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<Company>(contextFactory, entityEventStore), ICompanyService
{
    public async Task<Company> GetAsync()
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // The fallback Company has no Id, so passing it to UpdateAsync is how the record first
        // comes to exist.
        return await context.Set<Company>().Include(c => c.Country).FirstOrDefaultAsync() ?? new Company();
    }

    public Task UpdateAsync(Company company) => SaveAsync(company);
}
