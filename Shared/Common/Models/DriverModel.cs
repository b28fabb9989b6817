/*
 * Exposes a driver's code, name, active flag, linked employee and linked vehicle for editing, all
 * stored on the wrapped Driver entity.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class DriverModel(Driver entity) : EntityModel<Driver>(entity)
{
    public DriverModel() : this(new Driver())
    {
    }

    public string Code { get => Entity.Code; set => Set(Entity.Code, value, v => Entity.Code = v); }
    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }
    public bool Active { get => Entity.Active; set => Set(Entity.Active, value, v => Entity.Active = v); }
    /// <summary>
    /// The Employee and Vehicle setters write each object together with its Id, so a null clears
    /// both.
    /// </summary>
    public Employee? Employee { get => Entity.Employee; set => Set(Entity.Employee, value, v => { Entity.Employee = v; Entity.EmployeeId = v?.Id; }); }
    public Vehicle? Vehicle { get => Entity.Vehicle; set => Set(Entity.Vehicle, value, v => { Entity.Vehicle = v; Entity.VehicleId = v?.Id; }); }
}
