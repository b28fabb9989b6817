/*
 * Requires a non-blank code, then a non-blank name; whitespace-only values count as missing and
 * only the first failure is reported.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class EmployeeValidator
{
    public ValidationResult Validate(Employee employee)
    {
        if (string.IsNullOrWhiteSpace(employee.Code))
            return ValidationResult.Invalid("O código é obrigatório.");
        if (string.IsNullOrWhiteSpace(employee.Name))
            return ValidationResult.Invalid("O nome é obrigatório.");
        return ValidationResult.Valid;
    }
}
