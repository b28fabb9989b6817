/*
 * Result of a VIES VAT lookup; each text field starts empty rather than null.
 */
namespace Backoffice.Services;

public class ViesCheckResult
{
    public string VatNumber { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string City { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;
}
