/*
 * Splits a customer's address list into one fiscal address and the rest when built, and merges
 * them back when GetEntity copies the customer out. The fiscal address is held outside the child
 * collection, so the constructor wires its changes to this model's IsChanged by hand.
 */
using System.Collections.ObjectModel;
using Shared.Data.Entities;
using Shared.Data.Enums;

namespace Shared.Common.Models;

/// <summary>A customer: its fiscal address apart, its shipping addresses in CustomerAddresses; GetEntity puts them all back in the entity's CustomerAddresses.</summary>
public class CustomerModel : EntityModel<Customer>
{
    public CustomerModel() : this(new Customer())
    {
    }

    public CustomerModel(Customer entity) : base(entity)
    {
        var addresses = entity.CustomerAddresses ?? [];
        // Only the first Fiscal address is wrapped; with none, a new empty one of that type is
        // made. Further Fiscal entries land in neither property, and GetEntity leaves them out.
        FiscalAddress = new(addresses.FirstOrDefault(a => a.CustomerAddressTypeCode == CustomerAddressTypeCode.Fiscal)
            ?? new CustomerAddress { CustomerAddressTypeCode = CustomerAddressTypeCode.Fiscal });
        // Skipping the address's own IsChanged notice means only real field edits mark the
        // customer as changed.
        FiscalAddress.PropertyChanged += (_, e) => { if (e.PropertyName != nameof(IsChanged)) IsChanged = true; };
        CustomerAddresses = Children(addresses.Where(a => a.CustomerAddressTypeCode != CustomerAddressTypeCode.Fiscal).Select(a => new CustomerAddressModel(a)));
    }

    public string Code { get => Entity.Code; set => Set(Entity.Code, value, v => Entity.Code = v); }

    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }

    public string VatNumber { get => Entity.VatNumber; set => Set(Entity.VatNumber, value, v => Entity.VatNumber = v); }

    public bool Active { get => Entity.Active; set => Set(Entity.Active, value, v => Entity.Active = v); }

    public Country? Country { get => Entity.Country; set => Set(Entity.Country, value, v => { Entity.Country = v; Entity.CountryId = v?.Id; }); }

    public CustomerAddressModel FiscalAddress { get; }

    public ObservableCollection<CustomerAddressModel> CustomerAddresses { get; }

    public override Customer GetEntity()
    {
        var customer = base.GetEntity();
        var fiscalAddress = FiscalAddress.GetEntity();
        // The fiscal address takes the customer's country, overriding whatever its own model held.
        fiscalAddress.Country = customer.Country;
        fiscalAddress.CountryId = customer.CountryId;
        customer.CustomerAddresses = [fiscalAddress, .. CustomerAddresses.Select(a => a.GetEntity())];
        return customer;
    }
}
