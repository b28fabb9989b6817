namespace Shared.Common.Dtos.Print;

/// <summary>One printed document: its header and one text line per document line.</summary>
public class DocumentPrintDto
{
    public string DocumentType { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerVatNumber { get; set; } = string.Empty;
    public string DeliveryAddress { get; set; } = string.Empty;
    public string CarrierName { get; set; } = string.Empty;
    public string Lines { get; set; } = string.Empty;
}
