/*
 * Searches suppliers by text over code, name and VAT number, then narrows them by the active flag
 * and by product types. The result is sorted by code. Each filter condition applies only when its
 * value is present.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class SupplierService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<Supplier>(contextFactory, entityEventStore), ISupplierService
{
    protected override string[] SearchFields => [nameof(Supplier.Code), nameof(Supplier.Name), nameof(Supplier.VatNumber)];

    /// <summary>The suppliers matching the text and the filter: active or not, supplying any of the product types.</summary>
    public async Task<List<Supplier>> SearchAsync(string? searchQuery, SupplierFilter? filter = null, string[]? includes = null)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = Search(Include(context.Set<Supplier>(), includes), searchQuery);
        // A null Active keeps both active and inactive suppliers.
        if (filter?.Active is { } active)
            query = query.Where(s => s.Active == active);
        // A supplier matches when any of its product types is in the list. An empty list matches
        // none, and entries with a null type id never match.
        if (filter?.ProductTypeIds is { } typeIds)
            query = query.Where(s => s.SupplierProductTypes!.Any(t => t.ProductTypeId != null && typeIds.Contains(t.ProductTypeId.Value)));
        return await query.OrderBy(s => s.Code).ToListAsync();
    }
}
