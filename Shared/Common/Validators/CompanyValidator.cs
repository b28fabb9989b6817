/*
 * A company is valid when its name has any non-whitespace character.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class CompanyValidator
{
    public ValidationResult Validate(Company company)
        => string.IsNullOrWhiteSpace(company.Name) ? ValidationResult.Invalid("O nome é obrigatório.") : ValidationResult.Valid;
}
