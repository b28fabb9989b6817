/*
 * Customer service adding one page of customers: the shared includes and text search, then the
 * optional active filter, ordered by code before paging.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class CustomerService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<Customer>(contextFactory, entityEventStore), ICustomerService
{
    public async Task<PaginatedResult<Customer>> GetPaginatedAsync(int page, int pageSize, string? searchQuery, CustomerFilter? filter, string[]? includes)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = Search(Include(context.Set<Customer>(), includes), searchQuery);
        // The pattern binds only when Active has a value, so a null filter or a null Active leaves
        // every customer in.
        if (filter?.Active is bool active)
            query = query.Where(c => c.Active == active);
        // Ordering by Code before paging keeps pages stable between calls.
        return await PaginateAsync(query.OrderBy(c => c.Code), page, pageSize);
    }
}
