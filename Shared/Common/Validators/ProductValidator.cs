/*
 * Checks a product's reference, name, type and unit in that order and returns at the first missing
 * one, so errors surface one at a time.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class ProductValidator
{
    public ValidationResult Validate(Product product)
    {
        // Whitespace-only text counts as missing, here and for the name.
        if (string.IsNullOrWhiteSpace(product.Reference))
            return ValidationResult.Invalid("A referência é obrigatória");
        if (string.IsNullOrWhiteSpace(product.Name))
            return ValidationResult.Invalid("O nome é obrigatório");
        if (product.ProductTypeId == null)
            return ValidationResult.Invalid("O tipo de artigo é obrigatório");
        if (product.UOMId == null)
            return ValidationResult.Invalid("A unidade é obrigatória");
        return ValidationResult.Valid;
    }
}
