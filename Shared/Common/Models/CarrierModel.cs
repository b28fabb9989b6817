/*
 * Exposes a carrier's fields for editing, each read from and written through the wrapped Carrier
 * entity, so the entity holds the current values.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class CarrierModel(Carrier entity) : EntityModel<Carrier>(entity)
{
    /// <summary>
    /// The parameterless form starts from a fresh Carrier, for creating a new record.
    /// </summary>
    public CarrierModel() : this(new Carrier())
    {
    }

    public string Code { get => Entity.Code; set => Set(Entity.Code, value, v => Entity.Code = v); }
    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }
    public string VatNumber { get => Entity.VatNumber; set => Set(Entity.VatNumber, value, v => Entity.VatNumber = v); }
    public string? Address { get => Entity.Address; set => Set(Entity.Address, value, v => Entity.Address = v); }
    public string? City { get => Entity.City; set => Set(Entity.City, value, v => Entity.City = v); }
    public string? PostalCode { get => Entity.PostalCode; set => Set(Entity.PostalCode, value, v => Entity.PostalCode = v); }
    public string? Phone { get => Entity.Phone; set => Set(Entity.Phone, value, v => Entity.Phone = v); }
    public string? Email { get => Entity.Email; set => Set(Entity.Email, value, v => Entity.Email = v); }
    public string? CarrierTypeCode { get => Entity.CarrierTypeCode; set => Set(Entity.CarrierTypeCode, value, v => Entity.CarrierTypeCode = v); }
    public bool Active { get => Entity.Active; set => Set(Entity.Active, value, v => Entity.Active = v); }
    /// <summary>
    /// Each country setter writes the navigation object and its Id together, so clearing it sets
    /// the Id to null; Country and AddressCountry are separate pairs, and setting one leaves the
    /// other unchanged.
    /// </summary>
    public Country? Country { get => Entity.Country; set => Set(Entity.Country, value, v => { Entity.Country = v; Entity.CountryId = v?.Id; }); }
    public Country? AddressCountry { get => Entity.AddressCountry; set => Set(Entity.AddressCountry, value, v => { Entity.AddressCountry = v; Entity.AddressCountryId = v?.Id; }); }
}
