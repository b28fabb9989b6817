/*
 * An employee with code, name and active flag, optionally linked to a user account via UserId.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class Employee : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public Guid? UserId { get; set; }
    public User? User { get; set; }
}
