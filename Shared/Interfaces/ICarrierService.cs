/*
 * Service for Carrier with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ICarrierService : IEntityService<Carrier>
{
}
