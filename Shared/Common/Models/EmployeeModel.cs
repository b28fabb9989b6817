/*
 * Exposes an employee's code, name, active flag and linked user for editing; setting User also
 * writes UserId, and null clears both.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class EmployeeModel(Employee entity) : EntityModel<Employee>(entity)
{
    public EmployeeModel() : this(new Employee())
    {
    }

    public string Code { get => Entity.Code; set => Set(Entity.Code, value, v => Entity.Code = v); }
    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }
    /// <summary>
    /// Named IsActive, as on the Employee entity.
    /// </summary>
    public bool IsActive { get => Entity.IsActive; set => Set(Entity.IsActive, value, v => Entity.IsActive = v); }
    public User? User { get => Entity.User; set => Set(Entity.User, value, v => { Entity.User = v; Entity.UserId = v?.Id; }); }
}
