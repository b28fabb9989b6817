/*
 * Wraps a document header for editing, with its lines as child models and its customer and
 * delivery address as models rather than raw entities. The constructor builds the customer model
 * first and then looks for the delivery address among that customer's addresses, so both refer to
 * the same instance. The customer and address setters push a fresh entity copy into the document,
 * while GetEntity rebuilds the line list from the line models. Line change notifications surface
 * through DocumentLinePropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class DocumentModel : EntityModel<Document>
{
    private CustomerModel? _customer;
    private CustomerAddressModel? _deliveryCustomerAddress;

    public DocumentModel() : this(new Document())
    {
    }

    public DocumentModel(Document document) : base(document)
    {
        _customer = document.Customer == null ? null : new CustomerModel(document.Customer);
        // Searches the shipping addresses plus the fiscal one for the matching Id and reuses that
        // model; with no customer, or no match, it wraps the document's own address entity
        // instead. For example, a delivery Id equal to the fiscal address's Id yields
        // customer.FiscalAddress itself. When the document has no DeliveryCustomerAddress object,
        // the field is null even if DeliveryCustomerAddressId is set.
        _deliveryCustomerAddress = document.DeliveryCustomerAddress == null ? null
            : _customer?.CustomerAddresses.Append(_customer.FiscalAddress).FirstOrDefault(a => a.Id == document.DeliveryCustomerAddressId)
              ?? new CustomerAddressModel(document.DeliveryCustomerAddress);
        DocumentLines = Children(document.DocumentLines?.Select(l => new DocumentLineModel(l)));
    }

    /// <summary>Raised when a line changes, with the line as sender.</summary>
    public event PropertyChangedEventHandler? DocumentLinePropertyChanged
    {
        // Handlers are stored on the base's ChildPropertyChanged event, so subscribing here or
        // there is the same subscription.
        add => ChildPropertyChanged += value;
        remove => ChildPropertyChanged -= value;
    }

    public ObservableCollection<DocumentLineModel> DocumentLines { get; }

    /// <summary>
    /// Read-only: the model offers no way to change the barcode.
    /// </summary>
    public string Barcode => Entity.Barcode;

    public DateTime Date
    {
        get => Entity.Date;
        set => Set(Entity.Date, value, v => Entity.Date = v);
    }

    public DateTime? DispatchDate
    {
        get => Entity.DispatchDate;
        set => Set(Entity.DispatchDate, value, v => Entity.DispatchDate = v);
    }

    public DateTime? ProductionDate
    {
        get => Entity.ProductionDate;
        set => Set(Entity.ProductionDate, value, v => Entity.ProductionDate = v);
    }

    public DocumentType? DocumentType
    {
        get => Entity.DocumentType;
        set => Set(Entity.DocumentType, value, v => { Entity.DocumentType = v; Entity.DocumentTypeId = v?.Id; });
    }

    public DocumentStatus? DocumentStatus
    {
        get => Entity.DocumentStatus;
        set => Set(Entity.DocumentStatus, value, v => { Entity.DocumentStatus = v; Entity.DocumentStatusId = v?.Id; });
    }

    /// <summary>
    /// The Id-only getters return the stored key even when the navigation object was not loaded.
    /// </summary>
    public Guid? DocumentStatusId => Entity.DocumentStatusId;

    public Series? Series
    {
        get => Entity.Series;
        set => Set(Entity.Series, value, v => { Entity.Series = v; Entity.SeriesId = v?.Id; });
    }

    public Guid? SeriesId => Entity.SeriesId;

    public Location? OriginLocation
    {
        get => Entity.OriginLocation;
        set => Set(Entity.OriginLocation, value, v => { Entity.OriginLocation = v; Entity.OriginLocationId = v?.Id; });
    }

    public Guid? OriginLocationId => Entity.OriginLocationId;

    public Location? DestinationLocation
    {
        get => Entity.DestinationLocation;
        set => Set(Entity.DestinationLocation, value, v => { Entity.DestinationLocation = v; Entity.DestinationLocationId = v?.Id; });
    }

    public Guid? DestinationLocationId => Entity.DestinationLocationId;

    public Supplier? Supplier
    {
        get => Entity.Supplier;
        set => Set(Entity.Supplier, value, v => { Entity.Supplier = v; Entity.SupplierId = v?.Id; });
    }

    public Carrier? Carrier
    {
        get => Entity.Carrier;
        set => Set(Entity.Carrier, value, v => { Entity.Carrier = v; Entity.CarrierId = v?.Id; });
    }

    public Driver? Driver
    {
        get => Entity.Driver;
        set => Set(Entity.Driver, value, v => { Entity.Driver = v; Entity.DriverId = v?.Id; });
    }

    public Guid? DriverId => Entity.DriverId;

    public Vehicle? Vehicle
    {
        get => Entity.Vehicle;
        set => Set(Entity.Vehicle, value, v => { Entity.Vehicle = v; Entity.VehicleId = v?.Id; });
    }

    public Guid? VehicleId => Entity.VehicleId;

    public Product? Product
    {
        get => Entity.Product;
        set => Set(Entity.Product, value, v => { Entity.Product = v; Entity.ProductId = v?.Id; });
    }

    public BOM? BOM
    {
        get => Entity.BOM;
        set => Set(Entity.BOM, value, v => { Entity.BOM = v; Entity.BOMId = v?.Id; });
    }

    public ProductPackaging? ProductPackaging
    {
        get => Entity.ProductPackaging;
        set => Set(Entity.ProductPackaging, value, v => { Entity.ProductPackaging = v; Entity.ProductPackagingId = v?.Id; });
    }

    public CustomerModel? Customer
    {
        get => _customer;
        // Entity.Customer gets a copy made at this moment; later edits to the customer model do
        // not reach the entity until Customer is assigned again, and the document's own GetEntity
        // copies that stored snapshot.
        set => Set(_customer, value, v => { _customer = v; Entity.Customer = v?.GetEntity(); Entity.CustomerId = v?.Id; });
    }

    public CustomerAddressModel? DeliveryCustomerAddress
    {
        get => _deliveryCustomerAddress;
        set => Set(_deliveryCustomerAddress, value, v =>
        {
            _deliveryCustomerAddress = v;
            // Follows the same snapshot rule as Customer; setting a new customer does not reset
            // this address.
            Entity.DeliveryCustomerAddress = v?.GetEntity();
            Entity.DeliveryCustomerAddressId = v?.Id;
        });
    }

    public override Document GetEntity()
    {
        var document = base.GetEntity();
        document.DocumentLines = DocumentLines.Select(l => l.GetEntity()).ToList();
        return document;
    }
}
