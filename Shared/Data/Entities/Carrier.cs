/*
 * A carrier with code, name, VAT number and optional contact details; it points to Country twice,
 * through CountryId and through AddressCountryId.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class Carrier : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string VatNumber { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? CarrierTypeCode { get; set; }
    public bool Active { get; set; }
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
    /// <summary>
    /// A second, independent country link; it can differ from CountryId.
    /// </summary>
    public Guid? AddressCountryId { get; set; }
    public Country? AddressCountry { get; set; }
}
