/*
 * Queries products by search text, filter fields and stock at a location, building one database
 * query per call. GetAllAsync is SearchAsync with no text and no location. Both sort by Reference,
 * the same key given to the base service as OrderKey. FindByReferenceAsync looks up one product by
 * its exact reference.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class ProductService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<Product>(contextFactory, entityEventStore), IProductService
{
    protected override string OrderKey => nameof(Product.Reference);

    /// <summary>
    /// Reference and Name are the fields handed to the inherited Search for matching the text.
    /// </summary>
    protected override string[] SearchFields => [nameof(Product.Reference), nameof(Product.Name)];

    public Task<List<Product>> GetAllAsync(ProductFilter? filter = null, string[]? includeProperties = null)
        => SearchAsync(null, filter, includeProperties);

    /// <summary>The products matching the text and the filter; with a location, only those in stock there.</summary>
    public async Task<List<Product>> SearchAsync(string? searchQuery, ProductFilter? filter = null, string[]? includes = null, Location? location = null)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = Search(Include(context.Set<Product>(), includes), searchQuery);
        if (filter?.ActivityStatusId is { } statusId)
            query = query.Where(p => p.ActivityStatusId == statusId);
        // When a type list is given, untyped products are excluded, and an empty list matches
        // nothing.
        if (filter?.ProductTypeIds is { } typeIds)
            query = query.Where(p => p.ProductTypeId != null && typeIds.Contains(p.ProductTypeId.Value));
        // An empty exclusion list is skipped by the Count pattern, unlike the type list above.
        if (filter?.ExcludedIds is { Count: > 0 } excludedIds)
            query = query.Where(p => !excludedIds.Contains(p.Id!.Value));
        // HasBOM false keeps only products that have no BOM at all.
        if (filter?.HasBOM is { } hasBom)
            query = query.Where(p => p.BOMs!.Any() == hasBom);
        // Stock here is the sum of every movement of the product at that location, across all lots
        // and handling units. Only a positive sum qualifies, so +5 and -5, or no movements at all,
        // leave the product out.
        if (location?.Id is { } locationId)
            query = query.Where(p => context.Set<StockMovement>().Where(m => m.ProductId == p.Id && m.LocationId == locationId).Sum(m => m.Quantity) > 0);
        return await query.OrderBy(p => p.Reference).ToListAsync();
    }

    public async Task<Product?> FindByReferenceAsync(string reference, string[]? includes = null)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Returns the first product with exactly this reference, or null. With no ordering, the
        // row chosen when references repeat is not fixed.
        return await Include(context.Set<Product>(), includes).FirstOrDefaultAsync(p => p.Reference == reference);
    }
}
