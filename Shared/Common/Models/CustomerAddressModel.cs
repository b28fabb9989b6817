/*
 * Wraps one customer address for editing; its fields read and write the wrapped entity directly,
 * and CustomerModel uses it both for the fiscal address and for the shipping addresses.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class CustomerAddressModel : EntityModel<CustomerAddress>
{
    public CustomerAddressModel()
    {
    }

    public CustomerAddressModel(CustomerAddress entity) : base(entity)
    {
    }

    public string? Address { get => Entity.Address; set => Set(Entity.Address, value, v => Entity.Address = v); }

    public string? City { get => Entity.City; set => Set(Entity.City, value, v => Entity.City = v); }

    public string? PostalCode { get => Entity.PostalCode; set => Set(Entity.PostalCode, value, v => Entity.PostalCode = v); }

    /// <summary>
    /// Writes CountryId along with Country.
    /// </summary>
    public Country? Country { get => Entity.Country; set => Set(Entity.Country, value, v => { Entity.Country = v; Entity.CountryId = v?.Id; }); }
}
