/*
 * Service for BOM with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IBOMService : IEntityService<BOM>
{
}
