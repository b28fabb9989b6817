/*
 * Product service adding a filtered list, a lookup by reference, and a text search that can also
 * be narrowed by filter and location.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface IProductService : IEntityService<Product>
{
    Task<List<Product>> GetAllAsync(ProductFilter? filter = null, string[]? includeProperties = null);

    Task<Product?> FindByReferenceAsync(string reference, string[]? includes = null);

    Task<List<Product>> SearchAsync(string? searchQuery, ProductFilter? filter = null, string[]? includes = null, Location? location = null);
}
