/*
 * Service for DocumentStatus with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDocumentStatusService : IEntityService<DocumentStatus>
{
}
