/*
 * Declares the asynchronous calls every entity service offers: listing, lookups by id or code,
 * first, last, next and previous in order, paged search with ordering, saving and deleting.
 */
using Shared.Data.Common;

namespace Shared.Interfaces;

public interface IEntityService<T> where T : class, IEntity
{
    Task<List<T>> GetAllAsync(string[]? includes = null, bool tracking = true);

    Task<T?> FindByIdAsync(Guid id, params string[]? includes);

    Task<T?> FindByCodeAsync(string code);

    Task<T?> GetFirstAsync();

    Task<T?> GetLastAsync();

    Task<T?> GetNextAsync(Guid currentId);

    Task<T?> GetPreviousAsync(Guid currentId);

    Task<PaginatedResult<T>> GetPaginatedAsync(int page, int pageSize, string? searchQuery, List<OrderCriterion<T>> orderCriteria, string[]? includes = null);

    Task<T> SaveAsync(T entity);

    Task DeleteAsync(T entity);
}
