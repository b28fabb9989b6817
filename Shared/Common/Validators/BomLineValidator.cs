/*
 * Checks a bill-of-materials line in order, product Id, unit Id, then quantity, and returns the
 * first failure; a quantity of 0 or -1 fails.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class BomLineValidator
{
    public ValidationResult Validate(BOMLine bomLine)
    {
        if (bomLine.ProductId == null)
            return ValidationResult.Invalid("O artigo é obrigatório");
        if (bomLine.UOMId == null)
            return ValidationResult.Invalid("A unidade é obrigatória");
        if (bomLine.Quantity <= 0)
            return ValidationResult.Invalid("A quantidade tem de ser maior que zero");
        return ValidationResult.Valid;
    }
}
