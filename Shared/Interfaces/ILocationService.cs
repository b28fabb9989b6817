/*
 * Location service adding a filtered list with includes and an optional untracked read.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ILocationService : IEntityService<Location>
{
    Task<List<Location>> GetAllAsync(LocationFilter? filter = null, string[]? includes = null, bool tracking = true);
}
