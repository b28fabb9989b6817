/*
 * Handling unit service adding a fetch of several units by Id; DocumentService saves new pallets
 * through it.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IHandlingUnitService : IEntityService<HandlingUnit>
{
    Task<List<HandlingUnit>> GetByIdsAsync(List<Guid> ids);
}
