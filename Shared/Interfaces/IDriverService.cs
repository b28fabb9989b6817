/*
 * Service for Driver with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDriverService : IEntityService<Driver>
{
}
