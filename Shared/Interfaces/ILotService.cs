/*
 * Lot service adding a list by LotFilter, with includes; DocumentService saves lots through it.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ILotService : IEntityService<Lot>
{
    Task<List<Lot>> GetAllAsync(LotFilter filter, string[]? include = null);
}
