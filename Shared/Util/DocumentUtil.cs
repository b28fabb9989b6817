/*
 * Builds the include path lists for each document screen from three shared blocks: the header, the
 * lines with their product details, and the line allocations. Each public array spreads these
 * blocks around the paths its own screen adds, so changing a block changes every list that spreads
 * it.
 */
namespace Shared.Util;

/// <summary>What each document screen shows of a document: the include paths of its load.</summary>
public static class DocumentUtil
{
    private static readonly string[] Header = ["DocumentType", "DocumentStatus", "Series"];

    private static readonly string[] Lines =
    [
        "DocumentLines.Product.ProductType.LotType", "DocumentLines.Product.StockTrackingType", "DocumentLines.Product.UOM",
        "DocumentLines.Product.EggProductionSystem", "DocumentLines.Product.ProductPackagings", "DocumentLines.ProductPackaging", "DocumentLines.UOM",
    ];

    /// <summary>
    /// Only the EX, RM and OP lists take this block, which loads each allocation's lot, its origin
    /// and destination locations and its handling units.
    /// </summary>
    private static readonly string[] Allocations =
    [
        "DocumentLines.DocumentLineAllocations.Product.ProductType", "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.UOM", "DocumentLines.DocumentLineAllocations.Lot", "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.DestinationLocation", "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
    ];

    /// <summary>
    /// The spreads run once at type initialization. Callers share these arrays, so writing into an
    /// element changes it for every later load.
    /// </summary>
    public static readonly string[] DocumentECIncludes = [.. Header, "Customer.CustomerAddresses", "DeliveryCustomerAddress", .. Lines];

    public static readonly string[] DocumentEXIncludes = [.. Header, "Customer.CustomerAddresses", "DeliveryCustomerAddress", "Carrier", "OriginLocation", .. Lines, .. Allocations];

    public static readonly string[] DocumentRFIncludes = [.. Header, "Supplier.SupplierProductTypes", .. Lines];

    public static readonly string[] DocumentRMIncludes = [.. Header, "Supplier.SupplierProductTypes", "DestinationLocation", .. Lines, .. Allocations];

    /// <summary>
    /// OP loads both the BOMs of the product and the BOM of the document itself, each with its
    /// lines, besides both locations.
    /// </summary>
    public static readonly string[] DocumentOPIncludes =
        [.. Header, "OriginLocation", "DestinationLocation", "Product.BOMs.Lines", "Product.ProductPackagings", "BOM.Lines", "ProductPackaging", .. Lines, .. Allocations];
}
