/*
 * Wraps a supplier for editing, with its laying houses as child models. Field properties read and
 * write the wrapped entity directly; GetEntity returns a copy whose laying-house list is rebuilt
 * from the current models.
 */
using System.Collections.ObjectModel;
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class SupplierModel : EntityModel<Supplier>
{
    /// <summary>
    /// New suppliers start from an empty Supplier through the other constructor.
    /// </summary>
    public SupplierModel() : this(new Supplier())
    {
    }

    public SupplierModel(Supplier supplier) : base(supplier)
    {
        // A supplier loaded without its laying houses yields an empty collection, and GetEntity
        // then writes an empty list instead of null.
        SupplierLayingHouses = Children((supplier.SupplierLayingHouses ?? []).Select(h => new SupplierLayingHouseModel(h)));
    }

    public string Code { get => Entity.Code; set => Set(Entity.Code, value, v => Entity.Code = v); }
    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }
    public string VatNumber { get => Entity.VatNumber; set => Set(Entity.VatNumber, value, v => Entity.VatNumber = v); }
    public string? Address { get => Entity.Address; set => Set(Entity.Address, value, v => Entity.Address = v); }
    public string? City { get => Entity.City; set => Set(Entity.City, value, v => Entity.City = v); }
    public string? PostalCode { get => Entity.PostalCode; set => Set(Entity.PostalCode, value, v => Entity.PostalCode = v); }
    public bool Active { get => Entity.Active; set => Set(Entity.Active, value, v => Entity.Active = v); }
    /// <summary>
    /// The Country setter keeps CountryId in step; null clears both.
    /// </summary>
    public Country? Country { get => Entity.Country; set => Set(Entity.Country, value, v => { Entity.Country = v; Entity.CountryId = v?.Id; }); }

    public ObservableCollection<SupplierLayingHouseModel> SupplierLayingHouses { get; }

    public override Supplier GetEntity()
    {
        var supplier = base.GetEntity();
        supplier.SupplierLayingHouses = SupplierLayingHouses.Select(h => h.GetEntity()).ToList();
        return supplier;
    }
}
