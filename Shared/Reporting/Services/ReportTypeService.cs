/*
 * Lists every report type ordered by name, untracked, from a context opened for that one query; it
 * does not derive from EntityService.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;

namespace Reporting.Services;

public class ReportTypeService(IDbContextFactory<BackofficeDbContext> contextFactory)
{
    public async Task<List<ReportType>> GetAllAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        return await context.Set<ReportType>().AsNoTracking().OrderBy(t => t.Name).ToListAsync();
    }
}
