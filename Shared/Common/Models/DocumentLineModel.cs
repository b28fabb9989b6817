/*
 * Wraps a document line for editing, along with its allocations as child models. The product
 * reference text and the origin document are held in fields of this model: the reference text
 * never reaches the entity, and for the origin document only its Id does, so GetEntity's copy
 * carries just that Id. Choosing a product updates the reference text and, when the product has a
 * unit, the line's unit.
 */
using System.Collections.ObjectModel;
using Shared.Data.Entities;
using Shared.Data.Enums;

namespace Shared.Common.Models;

public class DocumentLineModel : EntityModel<DocumentLine>
{
    private string? _productReference;
    private Document? _originDocument;

    public DocumentLineModel() : this(new DocumentLine())
    {
    }

    public DocumentLineModel(DocumentLine documentLine) : base(documentLine)
    {
        // Seeds the typed reference from the loaded product, so an existing line shows it.
        _productReference = documentLine.Product?.Reference;
        DocumentLineAllocations = Children(documentLine.DocumentLineAllocations?.Select(a => new DocumentLineAllocationModel(a)));
    }

    public ObservableCollection<DocumentLineAllocationModel> DocumentLineAllocations { get; }

    public DocumentLineType DocumentLineType
    {
        get => Entity.DocumentLineType;
        set => Set(Entity.DocumentLineType, value, v => Entity.DocumentLineType = v);
    }

    public string? Description
    {
        get => Entity.Description;
        set => Set(Entity.Description, value, v => Entity.Description = v);
    }

    /// <summary>Setting the product also shows its reference and takes its unit when it has one.</summary>
    public Product? Product
    {
        get => Entity.Product;
        // The entity pair is written first, then ProductReference and UOM go through their own
        // setters rather than the fields. A product without a unit, or a null product, keeps the
        // line's current UOM, so clearing the product leaves UOM as it was.
        set => Set(Entity.Product, value, v =>
        {
            Entity.Product = v;
            Entity.ProductId = v?.Id;
            ProductReference = v?.Reference;
            if (v?.UOM != null)
                UOM = v.UOM;
        });
    }

    public Guid? ProductId => Entity.ProductId;

    /// <summary>The reference typed in the line; the product is looked up from it.</summary>
    public string? ProductReference
    {
        get => _productReference;
        set => Set(_productReference, value, v => _productReference = v);
    }

    public ProductPackaging? ProductPackaging
    {
        get => Entity.ProductPackaging;
        set => Set(Entity.ProductPackaging, value, v => { Entity.ProductPackaging = v; Entity.ProductPackagingId = v?.Id; });
    }

    public UOM? UOM
    {
        get => Entity.UOM;
        set => Set(Entity.UOM, value, v => { Entity.UOM = v; Entity.UOMId = v?.Id; });
    }

    public decimal Quantity
    {
        get => Entity.Quantity;
        set => Set(Entity.Quantity, value, v => Entity.Quantity = v);
    }

    public decimal OrderedQuantity
    {
        get => Entity.OrderedQuantity;
        set => Set(Entity.OrderedQuantity, value, v => Entity.OrderedQuantity = v);
    }

    /// <summary>The document this line comes from; it sets OriginDocumentId.</summary>
    public Document? OriginDocument
    {
        get => _originDocument;
        // Starts null even when the loaded entity has an OriginDocumentId, since the constructor
        // does not fill it.
        set => Set(_originDocument, value, v => { _originDocument = v; Entity.OriginDocumentId = v?.Id; });
    }

    public Guid? OriginDocumentId => Entity.OriginDocumentId;

    public Guid? OriginDocumentLineId => Entity.OriginDocumentLineId;

    public override DocumentLine GetEntity()
    {
        var documentLine = base.GetEntity();
        documentLine.DocumentLineAllocations = DocumentLineAllocations.Select(a => a.GetEntity()).ToList();
        return documentLine;
    }
}
