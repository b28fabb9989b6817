/*
 * Customer service adding one page of customers, searched, filtered by active flag and with given
 * includes.
 */
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ICustomerService : IEntityService<Customer>
{
    Task<PaginatedResult<Customer>> GetPaginatedAsync(int page, int pageSize, string? searchQuery, CustomerFilter? filter, string[]? includes);
}
