/*
 * Employee search window listing employees from IEmployeeService in ascending order of code.
 */
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;

namespace Backoffice.UI.Views;

public class EmployeeSearchWindow() : EntitySearchWindow<Employee>("Pesquisar funcionário", ServiceLocator.GetRequiredService<IEmployeeService>(), e => e.Code);
