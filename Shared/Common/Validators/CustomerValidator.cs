/*
 * Requires a non-blank code and then a non-blank name, returning only the first failure, so a
 * customer missing both reports the code.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class CustomerValidator
{
    public ValidationResult Validate(Customer customer)
    {
        if (string.IsNullOrWhiteSpace(customer.Code))
            return ValidationResult.Invalid("O código é obrigatório.");
        if (string.IsNullOrWhiteSpace(customer.Name))
            return ValidationResult.Invalid("O nome é obrigatório.");
        return ValidationResult.Valid;
    }
}
