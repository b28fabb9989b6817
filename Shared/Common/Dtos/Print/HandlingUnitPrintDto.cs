namespace Shared.Common.Dtos.Print;

/// <summary>One pallet label: the handling unit, its document and what it holds (one text line per product and lot).</summary>
public class HandlingUnitPrintDto
{
    public string HandlingUnitIdentifier { get; set; } = string.Empty;
    public string DocumentBarcode { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string Lines { get; set; } = string.Empty;
}
