/*
 * Service for Country with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ICountryService : IEntityService<Country>
{
}
