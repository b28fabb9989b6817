/*
 * Wraps one laying house of a supplier so its producer code, which may be null, can be edited as a
 * SupplierModel child.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class SupplierLayingHouseModel : EntityModel<SupplierLayingHouse>
{
    public SupplierLayingHouseModel()
    {
    }

    public SupplierLayingHouseModel(SupplierLayingHouse supplierLayingHouse) : base(supplierLayingHouse)
    {
    }

    public string? EggProducerCode { get => Entity.EggProducerCode; set => Set(Entity.EggProducerCode, value, v => Entity.EggProducerCode = v); }
}
