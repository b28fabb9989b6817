/*
 * One line of a document: a product, packaging and unit with ordered and current quantities, plus
 * optional references to an origin document and line.
 */
using Shared.Data.Common;
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class DocumentLine : IEntity
{
    public Guid? Id { get; set; }
    public Guid? DocumentId { get; set; }
    public int LineNumber { get; set; }
    public DocumentLineType DocumentLineType { get; set; }
    public string? Description { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public decimal Quantity { get; set; }
    public decimal OrderedQuantity { get; set; }
    /// <summary>
    /// Origin document, line id and line number are stored separately, so the origin line number is
    /// readable without loading that line.
    /// </summary>
    public Guid? OriginDocumentId { get; set; }
    public Guid? OriginDocumentLineId { get; set; }
    public int? OriginDocumentLineNumber { get; set; }
    /// <summary>
    /// Allocations belong to the line and are deleted with it.
    /// </summary>
    public List<DocumentLineAllocation>? DocumentLineAllocations { get; set; } = [];
}
