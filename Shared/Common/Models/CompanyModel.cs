/*
 * Exposes a company's name, tax number, address and country for editing, passing every read and
 * write straight to the wrapped Company entity.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class CompanyModel(Company entity) : EntityModel<Company>(entity)
{
    public CompanyModel() : this(new Company())
    {
    }

    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }
    public string VatNumber { get => Entity.VatNumber; set => Set(Entity.VatNumber, value, v => Entity.VatNumber = v); }
    public string? Address { get => Entity.Address; set => Set(Entity.Address, value, v => Entity.Address = v); }
    public string? City { get => Entity.City; set => Set(Entity.City, value, v => Entity.City = v); }
    public string? PostalCode { get => Entity.PostalCode; set => Set(Entity.PostalCode, value, v => Entity.PostalCode = v); }
    /// <summary>
    /// Setting Country also sets CountryId from it, or null when cleared, so the two never
    /// disagree.
    /// </summary>
    public Country? Country { get => Entity.Country; set => Set(Entity.Country, value, v => { Entity.Country = v; Entity.CountryId = v?.Id; }); }
}
