/*
 * Requires a unit and a quantity above zero; the unit is checked first, so a zero quantity without
 * a unit reports the unit.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class ProductUomValidator
{
    public ValidationResult Validate(ProductUom productUom)
    {
        if (productUom.UOMId == null)
            return ValidationResult.Invalid("A unidade é obrigatória");
        if (productUom.Quantity <= 0)
            return ValidationResult.Invalid("A quantidade tem de ser maior que zero");
        return ValidationResult.Valid;
    }
}
