/*
 * Loads the status mappings of one document type, sorted by SortOrder. Each call opens its own
 * context from the factory and disposes it when the query ends.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class DocumentTypeDocumentStatusMappingService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<DocumentTypeDocumentStatusMapping>(contextFactory, entityEventStore), IDocumentTypeDocumentStatusMappingService
{
    public async Task<List<DocumentTypeDocumentStatusMapping>> GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes = null)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Rows with equal SortOrder come back in no set order.
        return await Include(context.Set<DocumentTypeDocumentStatusMapping>(), includes)
            .Where(m => m.DocumentTypeId == documentTypeId).OrderBy(m => m.SortOrder).ToListAsync();
    }
}
