/*
 * An address passes only when its Address text is not null, empty or whitespace.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class CustomerAddressValidator
{
    public ValidationResult Validate(CustomerAddress customerAddress)
        => string.IsNullOrWhiteSpace(customerAddress.Address) ? ValidationResult.Invalid("A morada é obrigatória.") : ValidationResult.Valid;
}
