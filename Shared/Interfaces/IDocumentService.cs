/*
 * Document operations on top of the shared entity service: listing and paging, open orders to ship
 * or receive, returns to suppliers, stepping through a series by number, and saving or changing
 * status with the stock effect that follows. DocumentService implements it.
 */
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface IDocumentService : IEntityService<Document>
{
    Task<List<Document>> GetAllAsync(string[]? includes = null, DocumentFilter? filter = null);

    Task<List<Document>> GetOrdersToShipAsync(Guid seriesId, Guid customerId);

    Task<List<Document>> GetOrdersToReceiveAsync(Guid seriesId, Guid supplierId);

    /// <summary>
    /// Keyed by allocation Id; ReturnToSupplierAsync checks the quantities it is given against
    /// these values.
    /// </summary>
    Task<Dictionary<Guid, decimal>> GetReturnableQuantitiesAsync(Guid documentId);

    Task<Document> ReturnToSupplierAsync(Guid documentId, Dictionary<Guid, decimal> quantities);

    Task<PaginatedResult<Document>> GetPaginatedByTypeAsync(string documentTypeCode, int page, int pageSize, string? searchQuery, List<OrderCriterion<Document>> orderCriteria, string[]? includes = null);

    Task<Document?> GetFirstAsync(Guid documentTypeId, Guid seriesId);

    Task<Document?> GetLastAsync(Guid documentTypeId, Guid seriesId);

    Task<Document?> GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentDocumentId);

    Task<Document?> GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentDocumentId);

    Task<Document> SaveDocumentAsync(Document document);

    Task SetDocumentStatusAsync(Guid documentId, string documentStatusCode);
}
