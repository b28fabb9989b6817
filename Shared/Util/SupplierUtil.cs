/*
 * Supplier include paths are taken from property names with nameof, loading product types and
 * laying houses.
 */
using Shared.Data.Entities;

namespace Shared.Util;

public static class SupplierUtil
{
    public static readonly string[] Includes = [nameof(Supplier.SupplierProductTypes), nameof(Supplier.SupplierLayingHouses)];
}
