/*
 * Backs a WPF detail screen for one document of the type whose code is DocumentTypeCode. It covers
 * creating, editing, duplicating, cancelling and stepping through documents in a series, and
 * grouping line allocations onto pallets. The constructor resolves services from ServiceLocator
 * and starts an async load of reference data: document type, statuses, terminal, series, drivers,
 * vehicles, units, and origin and destination locations. It then either prepares a blank document
 * or loads an existing one. All editing state lives in DocumentModel, whose lookup fields are
 * re-pointed by Id to items of the bound collections after every reload.
 * DocumentModel_PropertyChanged is attached at the end of each setup, so that it reacts to user
 * edits by marking HasChanges and rebuilding the destination list.
 */
using Backoffice.UI.Views;
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.Wpf.BackofficeWindows;
using Shared.Common;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;


namespace Backoffice.UI.ViewModels
{
    public partial class DocumentGTDetailVM : ObservableObject
    {
        private readonly IEntityEventStore _entityEventStore;
        private readonly SessionManager _sessionManager;
        private readonly IDocumentService _documentService;
        private readonly IDocumentStatusService _documentStatusService;
        private readonly IDocumentTypeService _documentTypeService;
        private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService;
        private readonly IDriverService _driverService;
        private readonly IHandlingUnitService _handlingUnitService;
        private readonly IHandlingUnitTypeService _handlingUnitTypeService;
        private readonly ILocationService _locationService;
        private readonly ILotTypeService _lotTypeService;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IProductService _productService;
        private readonly IProductTypeService _productTypeService;
        private readonly ISeriesService _seriesService;
        private readonly ITerminalService _terminalService;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly IUOMService _uomService;
        private readonly IVehicleService _vehicleService;

        private readonly DocumentValidator _documentValidator = new DocumentValidator();

        /// <summary>
        /// Resolved by code in RefreshData; most later uses dereference them without checks, so
        /// they are only usable after RefreshData has completed.
        /// </summary>
        private DocumentType _gtDocumentType;
        private HandlingUnitType _palletHandlingUnitType;
        private LotType _hatcheryLotType;
        private ProductType _raweggProductType;

        /// <summary>
        /// The session's terminal, its series and the building it sits in; _terminalSeries supplies
        /// the default series of a new document.
        /// </summary>
        private Terminal _terminal;
        private Location _terminalBuilding;
        private Series _terminalSeries;

        /// <summary>
        /// Cached by RefreshData; the status mappings decide a new document's initial status and
        /// whether a loaded document counts as closed.
        /// </summary>
        private List<LotType> _lotTypes = new List<LotType>();
        private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = new List<DocumentTypeDocumentStatusMapping>();

        /// <summary>
        /// Kept in a field so UnregisterHandlers can hand the same delegate instance back to the
        /// event store.
        /// </summary>
        private readonly Action<EntityUpdatedEvent<Product>> _productUpdatedHandler;

        /// <summary>
        /// Replacing the model re-evaluates Duplicate and Delete availability and raises
        /// notifications for IsEditMode and DocumentTitle, which both derive from its Id.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyPropertyChangedFor(nameof(IsEditMode))]
        [NotifyPropertyChangedFor(nameof(DocumentTitle))]
        private DocumentModel documentModel = new();

        /// <summary>
        /// True when the loaded document's status maps to a final status for this type; it is
        /// passed on to the line details dialog.
        /// </summary>
        [ObservableProperty] private bool isClosed;

        /// <summary>
        /// Set by any DocumentModel property change; it re-evaluates SaveCommand, though CanSave
        /// returns true regardless.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private bool hasChanges;

        /// <summary>
        /// Raised on Cancel and after an initialization failure, for the view to close itself.
        /// </summary>
        public event Action? RequestClose;

        public Window Window { get; set; }


        [ObservableProperty] private ObservableCollection<HandlingUnit> handlingUnits = new ObservableCollection<HandlingUnit>();

        [ObservableProperty] private ObservableCollection<DocumentStatus> documentStatuses = new ObservableCollection<DocumentStatus>();

        [ObservableProperty] public ObservableCollection<Driver> drivers = new ObservableCollection<Driver>();

        [ObservableProperty] public ObservableCollection<Vehicle> vehicles = new ObservableCollection<Vehicle>();

        [ObservableProperty] public ObservableCollection<Location> originLocations = new ObservableCollection<Location>();

        [ObservableProperty] public ObservableCollection<Location> destinationLocations = new ObservableCollection<Location>();

        [ObservableProperty] public ObservableCollection<UOM> uoms = new ObservableCollection<UOM>();

        [ObservableProperty] public ObservableCollection<Series> series = new ObservableCollection<Series>();

        private ObservableCollection<Document> SourceDocuments = new ObservableCollection<Document>();

        /// <summary>
        /// Changing the selected line re-evaluates whether RemoveLine and PackLines can run.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))][NotifyCanExecuteChangedFor(nameof(PackLinesCommand))]
        public DocumentLineModel selectedLine;


        #region Shortcuts

        /// <summary>
        /// Matched against document type codes in RefreshData, which throws if no type has it; a
        /// derived class can override it to bind this screen to another type.
        /// </summary>
        protected virtual string DocumentTypeCode => "GT";

        public bool IsEditMode => DocumentModel.Id is { };

        /// <summary>
        /// Turns false as soon as any line has a positive quantity and a non-empty product
        /// reference, e.g. quantity 5 with reference set; blank new lines keep it true.
        /// </summary>
        public bool CanChangePavilion => !DocumentModel.DocumentLines.Any(dl => dl is { Quantity: > 0, ProductReference.Length: > 0 });


        public string DocumentTitle
        {
            // A saved document shows the type description followed by its barcode; a new or
            // duplicated one shows "Criar" followed by the description.
            get
            {
                if (DocumentModel.Id is { })
                    return _gtDocumentType?.Description + " " + DocumentModel.Barcode;
                else
                    return "Criar " + _gtDocumentType?.Description;
            }
        }

        #endregion

        /// <summary>
        /// A null documentId opens a new document; otherwise that document is loaded once reference
        /// data is in place. Every service must be registered with ServiceLocator before this runs.
        /// </summary>
        public DocumentGTDetailVM(Guid? documentId = null)
        {
            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
            _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
            _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
            _driverService = ServiceLocator.GetRequiredService<IDriverService>();
            _handlingUnitService = ServiceLocator.GetRequiredService<IHandlingUnitService>();
            _handlingUnitTypeService = ServiceLocator.GetRequiredService<IHandlingUnitTypeService>();
            _locationService = ServiceLocator.GetRequiredService<ILocationService>();
            _lotTypeService = ServiceLocator.GetRequiredService<ILotTypeService>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _productService = ServiceLocator.GetRequiredService<IProductService>();
            _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
            _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
            _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _uomService = ServiceLocator.GetRequiredService<IUOMService>();
            _vehicleService = ServiceLocator.GetRequiredService<IVehicleService>();

            // The handler ignores which product changed and re-fetches the product of every line;
            // the task RefreshLines returns is not awaited.
            _productUpdatedHandler = (evt) =>
            {
                RefreshLines();
                return;
            };
            _entityEventStore.RegisterHandler(_productUpdatedHandler);

            // Started without awaiting, so the constructor returns before any data is loaded;
            // failures are handled inside InitializeAsync.
            _ = InitializeAsync(documentId);
        }

        private async Task InitializeAsync(Guid? documentId)
        {
            try
            {
                // Must run first because both the new-document and load paths look up statuses,
                // series, drivers, vehicles and locations in the collections it fills.
                await RefreshData();

                if (!documentId.HasValue)
                {
                    PrepareNewDocument();
                }
                else
                {
                    await LoadDocumentAsync(documentId.Value);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing reference code or document, is shown as a message
                // and the view is asked to close.
                _messageDialogManager.Show(ex.Message, "Erro interno", MessageDialogButton.Ok, MessageDialogIcon.None);
                RequestClose?.Invoke();
            }
        }


        /// <summary>
        /// Detaches the handler registered in the constructor; nothing in this class calls it, so
        /// the owner of the view model has to.
        /// </summary>
        public void UnregisterHandlers()
        {
            _entityEventStore.UnregisterHandler(_productUpdatedHandler);
        }

        #region Refresh Data

        protected async Task RefreshData()
        {
            // Get reference data
            var documentTypes = await _documentTypeService.GetAllAsync();
            // First throws when no document type, handling-unit type, lot type or product type has
            // the expected code; InitializeAsync catches it.
            _gtDocumentType = documentTypes.First(t => t.Code == DocumentTypeCode);
            _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync();
            var handlingUnitTypes = await _handlingUnitTypeService.GetAllAsync();
            _palletHandlingUnitType = handlingUnitTypes.First(hut => hut.Code == HandlingUnitType.PalletCode);
            _lotTypes = await _lotTypeService.GetAllAsync();
            _hatcheryLotType = _lotTypes.First(lt => lt.Code == "rawegg");
            var productTypes = await _productTypeService.GetAllAsync();
            _raweggProductType = productTypes.First(pt => pt.Code == "rawegg");

            // Statuses need _gtDocumentType, and the terminal refresh sets _terminalSeries used by
            // PrepareNewDocument, so both finish before the list refreshes start.
            await RefreshDocumentStatuses();
            await RefreshTerminal();

            // The six list refreshes are started together and awaited as a group; if any fails,
            // awaiting WhenAll rethrows and initialization stops.
            var tasks = new[]
            {
                RefreshSeries(),
                RefreshDrivers(),
                RefreshVehicles(),
                RefreshUOMs(),
                RefreshDestinationLocations(),
                RefreshOriginLocations()
            };

            await Task.WhenAll(tasks);
        }

        protected async Task RefreshDocumentStatuses()
        {
            // Only statuses whose mapping for this type has CanBeSelected are offered, in the
            // mapping's SortOrder; LoadDocumentAsync adds a loaded document's own status when it
            // is not among them.
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Refresh document statuses
                var statuses = (await _documentTypeDocumentStatusMappingService.GetByDocumentTypeIdAsync(_gtDocumentType!.Id!.Value, [nameof(DocumentStatus)]))
                    .OrderBy(dsm => dsm.SortOrder)
                    .Where(dsm => dsm.DocumentStatus is{ } && dsm.CanBeSelected)
                    .Select(dsm => dsm.DocumentStatus)
                    .ToList();

                DocumentStatuses.Clear();
                foreach (var status in statuses!)
                {
                    DocumentStatuses.Add(status);
                }
            });
        }

        protected async Task RefreshTerminal()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Refresh terminal, its series and its building
                _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value);
                _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value);
                _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId!.Value);

                // Only one level is climbed: a location with a parent is replaced by that parent,
                // and a top-level location is kept.
                if (_terminalBuilding.ParentId is { })
                {
                    // If the building is a child of a warehouse, we need to get the building
                    _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId.Value);
                }
            });
        }

        protected async Task RefreshLines()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Each line with a product gets a freshly fetched Product with the same Id; lines
                // without a product are untouched.
                foreach (var line in DocumentModel.DocumentLines)
                {
                    // Until methods are extended to recognized ProductReference and Product id, we must make this bridging method
                    if (line.Product != null)
                    {
                        line.Product = await _productService.FindByIdAsync(line.Product.Id!.Value);
                    }
                }
            });
        }

        protected async Task RefreshSeries()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Fetch all Series
                var allSeries = await _seriesService.GetAllAsync();

                // Update the UI on the dispatcher thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Get the current selected Series ID (if any) before modifying the list
                    var selectedSeriesId = DocumentModel.Series?.Id;

                    // Modify the Series collection (refresh data)
                    DocumentModel.Series = null;
                    // The selection is remembered by Id and cleared before the list is emptied,
                    // then restored by Id because the reloaded items are new instances; if that
                    // series no longer exists, the selection stays null.
                    Series.Clear();

                    foreach (var series in allSeries)
                    {
                        Series.Add(series);
                    }

                    // Restore the selection if there was one
                    if (selectedSeriesId.HasValue)
                    {
                        DocumentModel.Series = Series.FirstOrDefault(s => s.Id == selectedSeriesId);
                    }
                });
            });
        }

        protected async Task RefreshUOMs()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Fetch all UOMs
                var allUoms = await _uomService.GetAllAsync();

                Uoms.Clear();
                foreach (var uom in allUoms) Uoms.Add(uom);
            });
        }

        protected async Task RefreshDrivers()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Fetch all Drivers
                var allDrivers = await _driverService.GetAllAsync();

                // Get the current selected Driver ID (if any) before modifying the list
                var selectedDriverId = DocumentModel.Driver?.Id;

                // Modify the Drivers collection (refresh data)
                DocumentModel.Driver = null;
                // E.g. a driver with Id X was selected; after the reload DocumentModel.Driver is
                // the new list item with Id X, or null if X is gone.
                Drivers.Clear();

                foreach (var driver in allDrivers)
                {
                    Drivers.Add(driver);
                }

                // Restore the selection if there was one
                if (selectedDriverId.HasValue)
                {
                    DocumentModel.Driver = Drivers.FirstOrDefault(s => s.Id == selectedDriverId);
                }
            });
        }

        protected async Task RefreshVehicles()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Fetch all Vehicles
                var allVehicles = await _vehicleService.GetAllAsync();

                // Get the current selected Vehicle ID (if any) before modifying the list
                var selectedVehicleId = DocumentModel.Vehicle?.Id;

                // Modify the Vehicles collection (refresh data)
                DocumentModel.Vehicle = null;
                // Same remember, clear and restore pattern as drivers; unlike the location lists,
                // no default is picked when nothing was selected.
                Vehicles.Clear();

                foreach (var vehicle in allVehicles)
                {
                    Vehicles.Add(vehicle);
                }

                // Restore the selection if there was one
                if (selectedVehicleId.HasValue)
                {
                    DocumentModel.Vehicle = Vehicles.FirstOrDefault(s => s.Id == selectedVehicleId);
                }
            });
        }

        protected async Task RefreshOriginLocations()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Fetch all Locations
                var allLocations = await _locationService.GetAllAsync(new LocationFilter{ HasStock = true });

                // Get the current selected location ID (if any) before modifying the list
                Guid? selectedPavilionId = null;
                // Only locations that the filter reports as having stock are offered as origins.
                if (DocumentModel.OriginLocation is { })
                {
                    selectedPavilionId = DocumentModel.OriginLocation.Id;
                }

                OriginLocations.Clear();
                foreach (var location in allLocations)
                {
                    OriginLocations.Add(location);
                }

                DocumentModel.OriginLocation = null;

                // Restore the selection if there was one
                if (selectedPavilionId.HasValue)
                {
                    DocumentModel.OriginLocation = OriginLocations.FirstOrDefault(p => p.Id == selectedPavilionId);
                }

                // When no earlier selection survives, the first location becomes the origin, so an
                // origin is set whenever the list has entries.
                if (DocumentModel.OriginLocation is null && OriginLocations.Count > 0)
                {
                    DocumentModel.OriginLocation = OriginLocations.FirstOrDefault();
                }
            });
        }

        protected async Task RefreshDestinationLocations()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Emptied first, so with no origin the destination choices stay empty.
                DestinationLocations.Clear();

                if (DocumentModel.OriginLocation == null)
                    return;

                // Locations whose parent is this building are excluded. E.g. origin W with parent
                // B gives buildingId B, so every location under B, W included, is dropped. An
                // origin B without a parent also gives B, and B itself stays because its own
                // ParentId is not B.
                var buildingId = DocumentModel.OriginLocation.ParentId ?? DocumentModel.OriginLocation.Id;

                // Fetch all Locations
                var allLocations = (await _locationService.GetAllAsync(new LocationFilter { HasStock = true })).Where(l => l.ParentId != buildingId).ToList();

                // Get the current selected warehouse ID (if any) before modifying the list
                Guid? selectedWarehouseId = null;
                if (DocumentModel.DestinationLocation is { })
                {
                    selectedWarehouseId = DocumentModel.DestinationLocation.Id;
                }

                DocumentModel.DestinationLocation = null;
                DestinationLocations.Clear();
                foreach (var warehouse in allLocations)
                {
                    DestinationLocations.Add(warehouse);
                }

                // Restore the selection if there was one
                if (selectedWarehouseId.HasValue)
                {
                    DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault(w => w.Id == selectedWarehouseId);
                }

                // Same fallback as origins: the first entry is chosen when the previous
                // destination is not in the new list.
                if (DocumentModel.DestinationLocation is null && DestinationLocations.Count() > 0)
                {
                    DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault(); 
                }
            });
        }

        #endregion

        #region Document Methods

        private DocumentStatus GetInitialDocumentStatus()
        {
            // The mapping flagged IsInitial for this type names the status, which must also be in
            // DocumentStatuses (a selectable one); First throws otherwise.
            var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _gtDocumentType?.Id && m.IsInitial);
            return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
        }

        private void PrepareNewDocument()
        {
            // Dispatch defaults to 15 minutes from now and the series to the terminal's own series
            // if it is listed. Driver and vehicle default to the first entries, or null when those
            // lists are empty.
            DocumentModel = new DocumentModel
            {
                Date = DateTime.Today,
                DispatchDate = DateTime.Now.AddMinutes(15),
                DocumentType = _gtDocumentType,
                DocumentStatus = GetInitialDocumentStatus(),
                Series = Series.FirstOrDefault(s => s.Id == _terminalSeries.Id),
                Driver = Drivers.FirstOrDefault(),
                Vehicle = Vehicles.FirstOrDefault()
            };

            IsClosed = false;
            // Pallets belonging to the previously shown document are dropped.
            HandlingUnits.Clear();
           
            // Attached before OriginLocation is assigned, so that assignment triggers
            // RefreshDestinationLocations for the new origin and also sets HasChanges.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
            DocumentModel.OriginLocation = OriginLocations.FirstOrDefault();
        }

        private void DuplicateDocument()
        {
            // The copy keeps the header fields and lines but loses its Id, so Save will create a
            // new document.
            var document = DocumentModel.GetEntity();

            document.Id = null;

            foreach (var line in document.DocumentLines ?? new List<DocumentLine>())
            {
                // Allocations belong to the original document, so each copied line starts without
                // any.
                line.DocumentLineAllocations = new List<DocumentLineAllocation>();
            }

            DocumentModel = new DocumentModel(document);
            // Date, dispatch date and status are reset as for a new document; series, locations,
            // driver and vehicle carry over from the copied document.
            DocumentModel.Date = DateTime.Today;
            DocumentModel.DispatchDate = DateTime.Now.AddMinutes(15);
            DocumentModel.DocumentStatus = GetInitialDocumentStatus();

            IsClosed = false;

            // Attached last, so the resets above do not mark the copy as changed.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
        }

        public async Task LoadDocumentAsync(Guid documentId)
        {
            // These include paths bring, in one call, the lines with their products and units,
            // their allocations with lots, handling units and locations, and the
            // packaging-material allocations.
            string[] includeProperties = [
                "DocumentType","DocumentStatus","DestinationLocation","OriginLocation","DocumentLines","DocumentLines.Product",
                "DocumentLines.Product.ProductType","DocumentLines.Product.StockTrackingType","DocumentLines.UOM","DocumentLines.DocumentLineAllocations","DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
                "DocumentLines.DocumentLineAllocations.Lot","DocumentLines.DocumentLineAllocations.OriginHandlingUnit","DocumentLines.DocumentLineAllocations.OriginLocation","DocumentLines.DocumentLineAllocations.Product.ProductType",
                "DocumentLines.DocumentLineAllocations.Product.StockTrackingType","DocumentLines.DocumentLineAllocations.UOM","PackagingMaterialAllocations","PackagingMaterialAllocations.DestinationLocation",
                "PackagingMaterialAllocations.DestinationHandlingUnit","PackagingMaterialAllocations.Lot","PackagingMaterialAllocations.OriginLocation","PackagingMaterialAllocations.OriginHandlingUnit",
                "PackagingMaterialAllocations.Product.ProductType","PackagingMaterialAllocations.Product.StockTrackingType","PackagingMaterialAllocations.UOM"
            ];

            // Load full document details
            var document = await _documentService.FindByIdAsync(documentId, includeProperties);
            // Both failures throw; InitializeAsync turns them into a message and a close, and Save
            // into its error dialog.
            if (document == null)
            {
                throw new Exception("Documento não encontrado");
            }

            if(document.DocumentLines == null)
            {
                throw new Exception("Documento sem linhas");
            }

            DocumentModel = new DocumentModel(document);

            // A status already in the selectable list is replaced by that list's instance so the
            // selection is one of its items. A status missing from it, such as one without
            // CanBeSelected, is added so it can still be shown.
            if (DocumentModel.DocumentStatus is {})
            {
                var status = DocumentStatuses.FirstOrDefault(ds => ds.Id == DocumentModel.DocumentStatusId);
                if(status is null)
                {
                    DocumentStatuses.Add(DocumentModel.DocumentStatus);
                }
                else
                {
                    DocumentModel.DocumentStatus = status;
                }
            }

            // Destination handling-unit Ids are taken from every allocation of every line; an Id
            // shared by several allocations appears more than once.
            var handlingUnitIds = document.DocumentLines
                .SelectMany(dl => dl.DocumentLineAllocations ?? new List<DocumentLineAllocation>())
                .Where(dla => dla.DestinationHandlingUnitId.HasValue)
                .Select(dla => dla.DestinationHandlingUnitId!.Value)
                .ToList();

            var handlingUnits = await _handlingUnitService.GetByIdsAsync(handlingUnitIds);
            HandlingUnits.Clear();
            foreach (var handlingUnit in handlingUnits)
            {
                HandlingUnits.Add(handlingUnit);
            }

            // Lookups are re-pointed by Id to list items; an origin without stock, or a driver or
            // vehicle no longer listed, ends up null.
            DocumentModel.Series = Series.FirstOrDefault(s => s.Id == DocumentModel.SeriesId);
            DocumentModel.OriginLocation = OriginLocations.FirstOrDefault(l => l.Id == DocumentModel.OriginLocationId);
            DocumentModel.Driver = Drivers.FirstOrDefault(d => d.Id == DocumentModel.DriverId);
            DocumentModel.Vehicle = Vehicles.FirstOrDefault(v => v.Id == DocumentModel.VehicleId);

            // Destination choices depend on the origin set just above, so they are rebuilt before
            // the stored destination is matched by Id.
            await RefreshDestinationLocations();
            DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault(l => l.Id == DocumentModel.DestinationLocationId);

            var documentStatusMapping = _documentTypeDocumentStatusMappings.FirstOrDefault(m => m.DocumentTypeId == _gtDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
            // A status with no mapping for this type is treated as final, so the document opens
            // closed.
            IsClosed = documentStatusMapping?.IsFinal ?? true;

            // Attached at the end, so the assignments above do not set HasChanges.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
        }

        /// <summary>
        /// Async void because it is an event handler; errors from rebuilding destinations are
        /// caught here since no caller could receive them.
        /// </summary>
        private async void DocumentModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any property change raised by the model marks the document as changed.
            HasChanges = true;

            if (e.PropertyName == nameof(DocumentModel.OriginLocation))
            {
                try
                {
                    await RefreshDestinationLocations();
                }
                catch (Exception ex)
                {
                    _messageDialogManager.Show($"Erro ao carregar as localizações de destino: {ex.Message}", "Erro", MessageDialogButton.Ok, MessageDialogIcon.Error);
                }
            }
        }
        #endregion

        #region Commands

        #region Lines Commands
        /// <summary>
        /// Acts only when a line is selected, an origin is chosen and the line's reference is
        /// blank; it then offers the product search and loads the picked product into the line.
        /// </summary>
        [RelayCommand]
        private async Task ReferenceDoubleClick()
        {
            if (SelectedLine is null)
                return;

            if (DocumentModel.OriginLocation is null)
                return;

            // seleciona na lista
            if (String.IsNullOrWhiteSpace(SelectedLine.ProductReference))
            {
                var dlg = new ProductSearchWindow();
                if (dlg.ShowDialog() != true || dlg.Result == null)
                {
                    return;
                }

                await LoadProduct(SelectedLine, dlg.Result.Id!.Value);

                return;
            }
        }

        /// <summary>
        /// Returns true when the line ends up with the product its reference names. It returns
        /// false when no line or origin is set, the search is cancelled, or the typed reference
        /// matches no product.
        /// </summary>
        public async Task<bool> OnReferenceLostFocus()
        {
            if (SelectedLine is null)
                return false;

            if (DocumentModel.OriginLocation is null)
                return false;

            // seleciona na lista
            if (String.IsNullOrWhiteSpace(SelectedLine.ProductReference))
            {
                var dlg = new ProductSearchWindow();
                if (dlg.ShowDialog() != true || dlg.Result == null)
                {
                    return false;
                }

                await LoadProduct(SelectedLine, dlg.Result.Id!.Value);

                return true;
            }

            // E.g. the line's product has reference "ABC" and the text is still "ABC": nothing is
            // reloaded and allocations are kept.
            if (SelectedLine.ProductReference == (SelectedLine.Product?.Reference ?? ""))
                return true;

            // If no product has this reference, the line keeps its text and its previous product,
            // and false is returned.
            var product = await _productService.FindByReferenceAsync(SelectedLine.ProductReference, ["UOM"]);

            if (product is null)
            {
                return false;
            }

            await LoadProduct(SelectedLine, product.Id!.Value);

            return true;
        }

        protected async Task LoadProduct(DocumentLineModel documentLine, Guid productId)
        {
            string[] includeProperties = ["EggProductionSystem", "UOM", "ProductType","StockTrackingType"];
            // Fetched again with the related data a line needs, replacing any previous product
            // object.
            var product = await _productService.FindByIdAsync(productId, includeProperties);

            documentLine.Product = product;
            // Existing allocations are dropped because they were made for the previous product.
            documentLine.DocumentLineAllocations.Clear();

            // A product on a line with quantity can make CanChangePavilion false, so the view is
            // told to read it again.
            OnPropertyChanged(nameof(CanChangePavilion));
        }

        [RelayCommand]
        private void QuantityLostFocus()
        {
            if (SelectedLine is null)
                return;

            if (SelectedLine.Quantity == 0 || SelectedLine.DocumentLineAllocations.Count != 1)
                return;

            var dla = SelectedLine.DocumentLineAllocations[0];

            if (dla.Quantity > 0)
                return;

            dla.Quantity = SelectedLine.Quantity;
        }

        [RelayCommand]
        public void LineDetails(DocumentLineModel selectedLineModel)
        {
            if (selectedLineModel is null)
                return;

            // The dialog works on a clone of the line entity, so cancelling leaves the live line
            // untouched.
            var selectedLine = selectedLineModel.GetEntity().GetClone();
            // A copy of the pallet list goes to the dialog; units it adds there are merged into
            // HandlingUnits only after confirmation.
            var handlingUnits = HandlingUnits.ToList();

            var diag = new DocumentLineDetailDialog(_gtDocumentType.OperationType, IsClosed, DocumentModel.Series, selectedLine, handlingUnits, null, DocumentModel.OriginLocation.EggProducerCode, DocumentModel.OriginLocation, true);
            if (diag.ShowDialog() != true || diag.Result == null)
                return;

            // If the line was removed from the document while the dialog was open, the result and
            // any new pallets are discarded.
            var index = DocumentModel.DocumentLines.IndexOf(selectedLineModel);
            if (index < 0) return;

            foreach (var handlingUnit in handlingUnits)
            {
                if (!HandlingUnits.Contains(handlingUnit))
                {
                    HandlingUnits.Add(handlingUnit);
                }
            }

            var newLine = new DocumentLineModel(diag.Result);
            // The line quantity is recomputed from its allocations, e.g. allocations of 10 and 15
            // give 25.
            newLine.Quantity = newLine.DocumentLineAllocations.Sum(dla => dla.Quantity);

            // Replaced at the same index so the line keeps its position in the list.
            DocumentModel.DocumentLines.RemoveAt(index);
            DocumentModel.DocumentLines.Insert(index, newLine);
        }

        #endregion

        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke();
        }

        protected bool Validate(Document document)
        {
            // On an invalid document the validator's reason is shown and false is returned, which
            // stops Save.
            var result = _documentValidator.Validate(document);

            if (!result.IsValid)
            {
                _messageDialogManager.Show(result.Reason, "Erro Validação", MessageDialogButton.Ok, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task<bool> Save()
        {
            foreach (var line in DocumentModel.DocumentLines)
            {
                foreach (var allocation in line.DocumentLineAllocations)
                {
                    // Every allocation takes the header destination before the entity is built, so
                    // a changed destination applies to all lines.
                    allocation.DestinationLocation = DocumentModel.DestinationLocation;
                }
            }

            var document = DocumentModel.GetEntity();
            // Lines that are neither charge nor discount and have no product, such as blank rows
            // from AddLine, are left out of what is saved.
            document.DocumentLines = document.DocumentLines.Where(dl => dl.DocumentLineType == DocumentLineType.Charge || dl.DocumentLineType == DocumentLineType.Discount || dl.Product is {}).ToList();

            if(!Validate(document))
                return false;

            // Saving as "finished" asks for confirmation when a line is under-allocated, e.g.
            // ordered 100 but allocations summing to 80; lines with no ordered quantity are not
            // checked.
            if (document.DocumentStatus.Code == "finished" && DocumentModel.DocumentLines.Any(dl => dl.OrderedQuantity > 0 && dl.OrderedQuantity > dl.DocumentLineAllocations.Sum(dla => dla.Quantity)))
            {
                if (_messageDialogManager.Show("Existem linha não satisfeitas\n" +
                    " Tem a certeza que quer fechar o documento?", "Confirmação", MessageDialogButton.OkCancel, MessageDialogIcon.Question) == MessageDialogResult.Cancel)
                    return false;
            }

            // Chosen before saving, since the saved document always comes back with an Id.
            var message = document.Id is null ? "Registo Criado!" : "Registo Atualizado!";

            try
            {
                document = await _documentService.SaveDocumentAsync(document);

                // Reloaded from the returned Id so the screen reflects the stored document, such
                // as its new Id, and IsClosed is recomputed.
                await LoadDocumentAsync(document.Id.Value);

                _messageDialogManager.Show(message, "Successo", MessageDialogButton.Ok, MessageDialogIcon.Information);
                return true;
            }
            catch(Exception ex)
            {
                // Messages of the whole inner-exception chain are joined, one per line.
                var sb = new StringBuilder();

                var currentException = ex;

                while (currentException != null)
                {
                    sb.AppendLine(currentException.Message);
                    currentException = currentException.InnerException;
                }

                _messageDialogManager.Show("Erro: " + sb?.ToString(), "Erro", MessageDialogButton.Ok, MessageDialogIcon.Error);
                return false;
            }
        }

        protected bool CanSave()
        {
            // Save is always enabled; HasChanges only makes the command re-check this.
            return true;
        }

        [RelayCommand]
        private void New()
        {
            PrepareNewDocument();
        }

        [RelayCommand(CanExecute = nameof(CanDuplicate))]
        private void Duplicate()
        {
            DuplicateDocument();
        }

        [RelayCommand(CanExecute = nameof(CanDelete))]
        private async Task Delete()
        {
            // The record is not removed: its status is set to "canceled" and the document is
            // reloaded to show that status.
            if (DocumentModel.Id is null)
                return;

            // Confirm deletion
            if (_messageDialogManager.Show("Tem a certeza que quer cancelar este documento?", "Confirmação", MessageDialogButton.YesNo, MessageDialogIcon.Question) != MessageDialogResult.Yes)
                return;

            try
            {
                await _documentService.SetDocumentStatusAsync(DocumentModel.Id!.Value, "canceled");
                await LoadDocumentAsync(DocumentModel.Id.Value);
            }
            catch(Exception ex)
            {
                _messageDialogManager.Show($"Erro ao cancelar documento: {ex.Message}", "Cancelar Documento", MessageDialogButton.Ok, MessageDialogIcon.Error);
            }
        }

        protected bool CanDuplicate() => DocumentModel.Id.HasValue;

        protected bool CanDelete()
        {
            // Disabled for unsaved documents and for documents already canceled.
            if (DocumentModel.Id is null)
                return false;

            if (DocumentModel.DocumentStatus?.Code == "canceled")
                return false;

            return true;
        }

        [RelayCommand]
        private async Task First()
        {
            // Navigation is scoped to this document type and the current series; First and Last
            // need only a series, and nothing is reloaded when the result is the document already
            // shown.
            if (_gtDocumentType is null || DocumentModel.Series is null)
                return;

            var document = await _documentService.GetFirstAsync(_gtDocumentType!.Id!.Value, DocumentModel.Series.Id!.Value);

            if (document is null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync(document.Id!.Value);
        }

        [RelayCommand]
        private async Task Next()
        {
            // Next and Previous need a saved current document, whose Id is the point the step is
            // taken from.
            if (DocumentModel.Id is null)
                return;

            if (_gtDocumentType is null || DocumentModel.Series is null)
                return;

            var document = await _documentService.GetNextAsync(_gtDocumentType!.Id!.Value, DocumentModel.Series.Id!.Value, DocumentModel.Id!.Value);
            
            if (document is null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync(document.Id!.Value);
        }

        [RelayCommand]
        private async Task Previous()
        {
            if (DocumentModel.Id is null)
                return;
            
            if (_gtDocumentType is null || DocumentModel.Series is null)
                return;

            var document = await _documentService.GetPreviousAsync(_gtDocumentType!.Id!.Value, DocumentModel.Series.Id!.Value, DocumentModel.Id!.Value);
            
            if (document is null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync(document.Id!.Value);
        }

        [RelayCommand]
        private async Task Last()
        {
            if (_gtDocumentType is null || DocumentModel.Series is null)
                return;

            var document = await _documentService.GetLastAsync(_gtDocumentType!.Id!.Value, DocumentModel.Series.Id!.Value);
           
            if (document is null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync(document.Id!.Value);
        }

        #endregion
        
        #region Pack Command

        public async Task<bool> OnEndOfLine()
        {
            // Always reports true once a new line has been appended.
            await AddLine();
            return true;
        }

        [RelayCommand]
        public async Task AddLine()
        {
            // The new blank line becomes the selection; Save skips it unless it gets a product.
            var line = new DocumentLineModel();
            DocumentModel.DocumentLines.Add(line);
            SelectedLine = line;

            await Task.CompletedTask;
        }

        [RelayCommand]
        public void PackLines()
        {
            // Every allocation without a destination handling unit, across all lines, goes onto
            // one new pallet.
            var allocations = DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations).Where(dla => dla.DestinationHandlingUnit is null).ToList();

            if(allocations.Count() == 0)
            {
                _messageDialogManager.Show("Não existem produtos para paletizar", "Erro Validação", MessageDialogButton.Ok, MessageDialogIcon.Error);
                return;
            }

            // Only unsaved units (Id null) count: e.g. unsaved pallets 1 and 2 give counter 3 and
            // identifier "PAL0003". With none, Max yields null, so the pallet is 1, "PAL0001".
            var palCounter = (HandlingUnits.Where(hu => hu.Id is null).Max(hu => hu?.Counter) ?? 0) + 1;

            var pal = new HandlingUnit
            {
                HandlingUnitTypeId = _palletHandlingUnitType.Id,
                Counter = palCounter,
                HandlingUnitIdentifier = "PAL" + palCounter.ToString("D4"),
            };

            HandlingUnits.Add(pal);

            foreach(var dla in allocations)
            {
                dla.DestinationHandlingUnit = pal;
            }
        }

        public bool CanPackLines()
        {
            return DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations).Any(dla => dla.DestinationHandlingUnit is null);
        }

        [RelayCommand(CanExecute = nameof(CanRemoveLine))]
        public void RemoveLine()
        {
            // Removing a line also removes its allocations from the document, so CanChangePavilion
            // is re-read afterwards.
            if (SelectedLine is null)
                return;

            DocumentModel.DocumentLines.Remove(SelectedLine);
            OnPropertyChanged(nameof(CanChangePavilion));
        }

        private bool CanRemoveLine()
        {
            return SelectedLine is { };
        }

        [RelayCommand]
        public async Task GridDoubleClick(DocumentLine selectedLine)
        {
            await Task.CompletedTask;
        }
        #endregion
    }
}
