/*
 * Rejects a packaging whose name is null, empty or only whitespace; anything else is valid.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class ProductPackagingValidator
{
    public ValidationResult Validate(ProductPackaging productPackaging)
        => string.IsNullOrWhiteSpace(productPackaging.Name) ? ValidationResult.Invalid("O nome é obrigatório") : ValidationResult.Valid;
}
