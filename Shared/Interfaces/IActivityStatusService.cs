/*
 * Service for ActivityStatus with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IActivityStatusService : IEntityService<ActivityStatus>
{
}
