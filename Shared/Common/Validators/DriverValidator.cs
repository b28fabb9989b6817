/*
 * Requires a non-blank code and then a non-blank name, so a driver missing both reports only the
 * code.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class DriverValidator
{
    public ValidationResult Validate(Driver driver)
    {
        if (string.IsNullOrWhiteSpace(driver.Code))
            return ValidationResult.Invalid("O código é obrigatório.");
        if (string.IsNullOrWhiteSpace(driver.Name))
            return ValidationResult.Invalid("O nome é obrigatório.");
        return ValidationResult.Valid;
    }
}
