/*
 * Company details: name and VAT number, never null, plus optional address fields and a country
 * link.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class Company : IEntity
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string VatNumber { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
}
