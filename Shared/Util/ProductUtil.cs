/*
 * Holds one shared array of include paths, built once at type initialization. It reaches from the
 * product to its type, suppliers, units, BOM lines, packaging lines and handling unit types.
 */
namespace Shared.Util;

public static class ProductUtil
{
    /// <summary>Everything the product editor shows.</summary>
    public static readonly string[] EditIncludes =
    [
        "ProductType.LotType", "UOM", "ProductSuppliers.Supplier", "ProductUoms.UOM", "BOMs.Lines.Product", "BOMs.Lines.UOM",
        "ProductPackagings.ProductPackagingLines.Product", "ProductPackagings.ProductPackagingLines.UOM",
        "ProductHandlingUnitTypeMappings.HandlingUnitType", "PackSpecProducts", "ProductEggSizeMappings",
    ];
}
