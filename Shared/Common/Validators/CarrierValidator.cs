/*
 * Requires a carrier code and name that are not null, empty or whitespace, reporting the code
 * first when both are missing.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class CarrierValidator
{
    public ValidationResult Validate(Carrier carrier)
    {
        if (string.IsNullOrWhiteSpace(carrier.Code))
            return ValidationResult.Invalid("O código é obrigatório.");
        if (string.IsNullOrWhiteSpace(carrier.Name))
            return ValidationResult.Invalid("O nome é obrigatório.");
        return ValidationResult.Valid;
    }
}
