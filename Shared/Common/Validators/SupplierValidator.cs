/*
 * Requires a non-blank code and name for a supplier, reporting the code first when both are
 * missing; whitespace counts as blank.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class SupplierValidator
{
    public ValidationResult Validate(Supplier supplier)
    {
        if (string.IsNullOrWhiteSpace(supplier.Code))
            return ValidationResult.Invalid("O código é obrigatório");
        if (string.IsNullOrWhiteSpace(supplier.Name))
            return ValidationResult.Invalid("O nome é obrigatório");
        return ValidationResult.Valid;
    }
}
