/*
 * Service for Vehicle with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IVehicleService : IEntityService<Vehicle>
{
}
