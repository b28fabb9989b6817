/*
 * One address of a customer, tagged with a CustomerAddressTypeCode and linked by CustomerId; every
 * address field and the country are optional.
 */
using Shared.Data.Common;
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class CustomerAddress : IEntity
{
    public Guid? Id { get; set; }
    public Guid? CustomerId { get; set; }
    public CustomerAddressTypeCode CustomerAddressTypeCode { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
}
