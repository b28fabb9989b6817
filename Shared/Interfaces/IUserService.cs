/*
 * Service for User with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IUserService : IEntityService<User>
{
}
