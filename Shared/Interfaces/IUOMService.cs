/*
 * Service for UOM with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IUOMService : IEntityService<UOM>
{
}
