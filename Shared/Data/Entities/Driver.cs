/*
 * A driver with code, name and active flag, optionally linked to an employee record and to a
 * vehicle.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class Driver : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Active { get; set; }
    public Guid? EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public Guid? VehicleId { get; set; }
    public Vehicle? Vehicle { get; set; }
}
