/*
 * Accepts a product-supplier link only when its supplier id is set; nothing else is checked.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class ProductSupplierValidator
{
    public ValidationResult Validate(ProductSupplier productSupplier)
        => productSupplier.SupplierId == null ? ValidationResult.Invalid("O fornecedor é obrigatório") : ValidationResult.Valid;
}
