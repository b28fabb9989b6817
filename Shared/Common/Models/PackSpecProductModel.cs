/*
 * Wraps a PackSpecProduct so its Code can be edited as a child of ProductModel.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class PackSpecProductModel(PackSpecProduct packSpecProduct) : EntityModel<PackSpecProduct>(packSpecProduct)
{
    public string Code { get => Entity.Code; set => Set(Entity.Code, value, v => Entity.Code = v); }
}
