/*
 * A customer with code, name, VAT number, an active flag, a country and its list of addresses,
 * which are deleted along with it.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class Customer : IEntity
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string VatNumber { get; set; } = string.Empty;
    public bool Active { get; set; }
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
    public List<CustomerAddress>? CustomerAddresses { get; set; } = [];
}
