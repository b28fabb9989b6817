/*
 * Service for EggGrader with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IEggGraderService : IEntityService<EggGrader>
{
}
