/*
 * Supplier service adding a text search narrowed by SupplierFilter, with includes.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ISupplierService : IEntityService<Supplier>
{
    Task<List<Supplier>> SearchAsync(string? searchQuery, SupplierFilter? filter = null, string[]? includes = null);
}
