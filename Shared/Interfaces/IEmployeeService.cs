/*
 * Service for Employee with only the shared IEntityService members.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IEmployeeService : IEntityService<Employee>
{
}
