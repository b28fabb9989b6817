/*
 * Backs the detail screen for a production-order document, loading reference data and the
 * document, keeping its component, byproduct and production lines in step with the chosen
 * product's bill of materials, and saving it back through the document service. The constructor
 * resolves every service from the service locator, subscribes to product-update events and starts
 * InitializeAsync without awaiting it, so any failure there is logged, reported in a dialog and
 * turned into a RequestClose. RefreshData must finish before PrepareNewDocument or
 * LoadDocumentAsync, because both pick their series, statuses and locations from the lists it
 * fills. After a document is set up, DocumentModel_PropertyChanged drives RefreshBOMLines and
 * RefreshDestinationLocations as the user edits product, production date or origin. Save rebuilds
 * the entity from the three line sources, validates it, persists it and reloads it through
 * LoadDocumentAsync.
 */
using Backoffice.UI.Views;
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.Wpf.BackofficeWindows;
using Shared.Common;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Data.ValueObjects;
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using Shared.Util;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;

namespace Backoffice.UI.ViewModels
{
    public partial class DocumentOPDetailVM : ObservableValidator
    {
        /// <summary>
        /// Each service below is resolved in the constructor from the service locator and not
        /// passed in, so this view model can be created with only an optional document id.
        /// </summary>
        private readonly IEntityEventStore _entityEventStore;
        private readonly SessionManager _sessionManager;
        private readonly IBOMService _bomService;
        private readonly IDocumentService _documentService;
        private readonly IDocumentStatusService _documentStatusService;
        private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService;
        private readonly IDocumentTypeService _documentTypeService;
        private readonly IEggGraderService _eggGraderService;
        private readonly ILocationService _locationService;
        private readonly ILogger<DocumentOPDetailVM> _logger;
        private readonly ILotTypeService _lotTypeService;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IProductService _productService;
        private readonly IProductTypeService _productTypeService;
        private readonly ISeriesService _seriesService;
        private readonly ITerminalService _terminalService;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly IUOMService _uomService;
        /// <summary>
        /// Kept in a field so UnregisterHandlers can pass the same delegate instance that the
        /// constructor registered.
        /// </summary>
        private readonly Action<EntityUpdatedEvent<Product>> _productUpdatedHandler;
        /// <summary>
        /// Generation counter for RefreshBOMLines; each call takes the next value and drops its
        /// results if another call has started meanwhile.
        /// </summary>
        private int _bomRefresh;

        /// <summary>
        /// Raised when the owner should close the view: on Cancel and when initialisation fails.
        /// </summary>
        public event Action? RequestClose = null;

        private readonly DocumentValidator _documentValidator = new DocumentValidator();
        /// <summary>
        /// Set by RefreshData from the document type whose code is "OP"; the status lookups and new
        /// documents depend on it.
        /// </summary>
        private DocumentType _opDocumentType;
        /// <summary>
        /// Holds every mapping of every document type; the readers filter by _opDocumentType
        /// themselves.
        /// </summary>
        private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = new();

        [ObservableProperty]
        private DocumentModel documentModel = new DocumentModel();

        [ObservableProperty]
        private ObservableCollection<DocumentStatus> documentStatuses = new();

        [ObservableProperty]
        private ObservableCollection<EggGrader> eggGraders = new();

        [ObservableProperty]
        public ObservableCollection<Location> originLocations = new();

        [ObservableProperty]
        public ObservableCollection<Location> destinationLocations = new();

        /// <summary>
        /// Multiplies each bill-of-materials line quantity and becomes the production line
        /// quantity; changing it reruns RefreshBOMLines unless it already equals the production
        /// line quantity.
        /// </summary>
        [ObservableProperty]
        public decimal productionQuantity = 1;

        /// <summary>
        /// Filled by RefreshTerminal from the session's terminal; _terminalSeries gives the default
        /// series of new documents.
        /// </summary>
        private Terminal _terminal;
        private Location _terminalBuilding;
        private Series _terminalSeries;
        private ProductType _rawEggProductType;
        private LotType _productionLotType;

        [ObservableProperty]
        public ObservableCollection<UOM> uoms = new();
        [ObservableProperty]
        public ObservableCollection<Series> series = new();

        [ObservableProperty]
        public ObservableCollection<DocumentLineModel> componentLines = new();

        /// <summary>
        /// The remove command is re-evaluated on each selection change, because
        /// CanRemoveComponentLine depends on the selected line's type.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveComponentLineCommand))]
        public DocumentLineModel? selectedComponentLine;

        [ObservableProperty]
        public ObservableCollection<DocumentLineModel> byproductLines = new();

        [ObservableProperty]
        public DocumentLineModel? selectedByproductLine;

        /// <summary>
        /// The single production line, or null when there is no bill of materials or the loaded
        /// document has no production line; it sits outside the two grids' collections.
        /// </summary>
        [ObservableProperty]
        public DocumentLineModel? productLine;

        [ObservableProperty] private bool isEditMode;
        /// <summary>
        /// True when the document's status maps to a final status for this document type; passed to
        /// the line detail dialog.
        /// </summary>
        [ObservableProperty] private bool isClosed;

        /// <summary>
        /// A null documentId prepares a new document; otherwise that document is loaded after the
        /// reference data.
        /// </summary>
        public DocumentOPDetailVM(Guid? documentId = null)
        {
            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
            _bomService = ServiceLocator.GetRequiredService<IBOMService>();
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
            _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
            _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
            _eggGraderService = ServiceLocator.GetRequiredService<IEggGraderService>();
            _locationService = ServiceLocator.GetRequiredService<ILocationService>();
            _logger = ServiceLocator.GetRequiredService<ILogger<DocumentOPDetailVM>>();
            _lotTypeService = ServiceLocator.GetRequiredService<ILotTypeService>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _productService = ServiceLocator.GetRequiredService<IProductService>();
            _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
            _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
            _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _uomService = ServiceLocator.GetRequiredService<IUOMService>();

            // Any product update reloads the products of the component lines; the returned task is
            // discarded.
            _productUpdatedHandler = evt => RefreshLines();
            _entityEventStore.RegisterHandler<EntityUpdatedEvent<Product>>(_productUpdatedHandler);

            // Not awaited: the constructor returns while the data loads, and InitializeAsync
            // catches its own exceptions.
            InitializeAsync(documentId);
        }

        /// <summary>
        /// Must be called by whoever owns this view model when it is done with it, so the event
        /// store stops invoking RefreshLines on it.
        /// </summary>
        public void UnregisterHandlers()
        {
            _entityEventStore.UnregisterHandler(_productUpdatedHandler);
        }

        async Task InitializeAsync(Guid? documentId)
        {
            try
            {
                // Reference data comes first because both the new and loaded paths look up series,
                // statuses and locations in the collections it fills.
                await RefreshData();

                if (documentId == null)
                {
                    PrepareNewDocument();
                    return;
                }

                await LoadDocumentAsync(documentId.Value);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing document or a missing reference code, ends
                // here: it is logged, shown, and the view is asked to close.
                _logger.LogError(ex, "DocumentOPDetailVM.InitializeAsync");
                _messageDialogManager.Show(ex.Message, "Erro interno");
                RequestClose?.Invoke();
            }
        }

        protected async Task RefreshData()
        {
            // Get document type
            List<DocumentType> documentTypes = await _documentTypeService.GetAllAsync();
            // First throws when no type has code "OP", which InitializeAsync turns into an error
            // dialog and a close request.
            _opDocumentType = documentTypes.First(t => t.Code == "OP");
            _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync();

            // Get raw egg ProductType
            List<ProductType> productTypes = await _productTypeService.GetAllAsync();
            _rawEggProductType = productTypes.First(pt => pt.Code == "rawegg");

            // Get production LotType
            List<LotType> lotTypes = await _lotTypeService.GetAllAsync();
            _productionLotType = lotTypes.First(lt => lt.Code == "finishedProduct");

            // Statuses need _opDocumentType and run after it; the terminal is loaded before the
            // parallel batch so _terminalSeries is set before the document is prepared.
            await RefreshDocumentStatuses();
            await RefreshTerminal();

            // These five refreshes run concurrently; each marshals its own work onto the UI
            // thread.
            await Task.WhenAll([RefreshEggGraders(),
                               RefreshSeries(),
                               RefreshUOMs(),
                               RefreshDestinationLocations(),
                               RefreshOriginLocations()]);
        }

        protected async Task RefreshEggGraders()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Loaded without related entities; the collection is cleared and refilled in place
                // so bindings keep the same instance.
                List<EggGrader> eggGraders = await _eggGraderService.GetAllAsync(includes: null);

                this.EggGraders.Clear();

                foreach (EggGrader eggGrader in eggGraders)
                {
                    this.EggGraders.Add(eggGrader);
                }
            });
        }

        protected async Task RefreshDocumentStatuses()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                string[] includes = ["DocumentStatus"];
                // Mappings for the OP type are ordered by SortOrder and reduced to those that can
                // be selected and have their status loaded, so a status with a lower SortOrder is
                // listed first.
                List<DocumentStatus> documentStatuses = (await _documentTypeDocumentStatusMappingService.GetByDocumentTypeIdAsync(_opDocumentType.Id.Value, includes)).OrderBy(dsm => dsm.SortOrder).Where(dsm => dsm.DocumentStatus != null && dsm.CanBeSelected).Select(dsm => dsm.DocumentStatus!).ToList();

                this.DocumentStatuses.Clear();

                foreach (DocumentStatus documentStatus in documentStatuses)
                {
                    this.DocumentStatuses.Add(documentStatus);
                }
            });
        }

        protected async Task RefreshTerminal()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Assumes the session has a terminal id and the terminal has a series and a
                // location; a missing value throws on .Value and aborts initialisation.
                _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId.Value);
                _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId.Value);

                _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId.Value);
                // The terminal's location is climbed at most one level: if it has a parent, that
                // parent is taken as the building.
                if (_terminalBuilding.ParentId.HasValue)
                    _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId.Value);
            });
        }

        /// <summary>
        /// Re-fetches the product of each component line by id so its data matches the updated
        /// entity; lines with no product are skipped.
        /// </summary>
        protected async Task RefreshLines()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                foreach (DocumentLineModel componentLine in ComponentLines)
                {
                    if(componentLine.Product != null)
                    componentLine.Product = await _productService.FindByIdAsync(componentLine.Product.Id.Value);
                }
            });
        }

        protected async Task RefreshSeries()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                List<Series> series = await _seriesService.GetAllAsync();

                // Remembers the selected series by id, because the reloaded list holds new
                // instances and the old one would match nothing.
                var selectedSeriesId = DocumentModel.Series?.Id;

                // Clearing the selection before the list avoids pointing at an item no longer
                // present; it is restored by id, or left null if that series disappeared.
                DocumentModel.Series = null;
                this.Series.Clear();

                foreach (Series serie in series)
                {
                    this.Series.Add(serie);
                }

                if (selectedSeriesId.HasValue)
                {
                    DocumentModel.Series = this.Series.
                        FirstOrDefault(s => s.Id == selectedSeriesId);
                }
            });
        }

        protected async Task RefreshUOMs()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                List<UOM> uoms = await _uomService.GetAllAsync();

                this.Uoms.Clear();

                foreach (UOM uom in uoms)
                {
                    this.Uoms.Add(uom);
                }
            });
        }

        protected async Task RefreshOriginLocations()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                List<Location> locations = [];

                // Only locations with stock that can supply production components are offered as
                // origins.
                locations = await _locationService.GetAllAsync(new LocationFilter { HasStock = true, CanSupplyProductionComponents = true });

                Guid? selectedPavilionId = default;
                if (DocumentModel.OriginLocation != null)
                {
                    selectedPavilionId = DocumentModel.OriginLocation.Id;
                }

                OriginLocations.Clear();
                foreach (Location location in locations)
                {
                    OriginLocations.Add(location);
                }

                // The previous origin is re-selected by id; if it is gone or none was set, the
                // first location becomes the origin, and with an empty list it stays null.
                DocumentModel.OriginLocation = null;
                if (selectedPavilionId.HasValue)
                {
                    DocumentModel.OriginLocation = OriginLocations.FirstOrDefault(p => p.Id == selectedPavilionId);
                }

                if (DocumentModel.OriginLocation == null && OriginLocations.Count() > 0)
                {
                    DocumentModel.OriginLocation = OriginLocations.FirstOrDefault();
                }
            });
        }

        protected async Task RefreshDestinationLocations()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Without an origin there is no building to search, so the list stays empty.
                DestinationLocations.Clear();
                if (DocumentModel.OriginLocation == null)
                    return;

                Guid? buildingId;
                // The building is the origin's parent, or the origin itself when it has none; for
                // example an origin with a parent gives that parent's id as the filter's ParentId.
                if (DocumentModel.OriginLocation.ParentId.HasValue)
                    buildingId = DocumentModel.OriginLocation.ParentId;
                else
                    buildingId = DocumentModel.OriginLocation.Id;

                // Candidates hold stock, sit under that building and can store finished products;
                // the origin itself is removed so stock cannot go back to where it came from.
                var locations = (await _locationService.GetAllAsync(new LocationFilter { HasStock = true, ParentId = buildingId, CanStoreFinishedProducts = true }))
                    .Where(l => l.Id != DocumentModel.OriginLocation.Id)
                    .ToList();

                Guid? selectedWarehouseId = default;
                if (DocumentModel.DestinationLocation != null)
                {
                    selectedWarehouseId = DocumentModel.DestinationLocation.Id;
                }

                // Same re-selection rule as origins: keep the previous destination by id, else
                // fall back to the first candidate, else null.
                DocumentModel.DestinationLocation = null;
                DestinationLocations.Clear();
                foreach (Location warehouse in locations)
                {
                    DestinationLocations.Add(warehouse);
                }

                if (selectedWarehouseId.HasValue)
                {
                    DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault(w => w.Id == selectedWarehouseId);
                }

                if (DocumentModel.DestinationLocation == null && DestinationLocations.Count() > 0)
                {
                    DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault();
                }
            });
        }

        /// <summary>
        /// Takes the OP mapping flagged IsInitial and returns the matching instance from
        /// DocumentStatuses; First throws if there is no such mapping or that status is not among
        /// the selectable ones.
        /// </summary>
        DocumentStatus GetInitialDocumentStatus() 
        {
            DocumentTypeDocumentStatusMapping initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _opDocumentType?.Id && m.IsInitial);
            return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
        }

        private void PrepareNewDocument()
        {
            // Series defaults to the terminal's series and locations to the first entries; dates
            // use today for the document and the current time for production.
            DocumentModel = new DocumentModel
            {
                Date = DateTime.Today,
                DocumentType = _opDocumentType,
                DocumentStatus = GetInitialDocumentStatus(),
                Series = this.Series.FirstOrDefault(s=>s.Id == _terminalSeries.Id),
                ProductionDate = DateTime.Now,
                OriginLocation = OriginLocations.FirstOrDefault(),
                DestinationLocation = DestinationLocations.FirstOrDefault(),
            };

            IsClosed = false;

            // Subscribing after the model is built means these initial values do not trigger BOM
            // or location refreshes.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
            // Recomputes destinations for the origin just chosen, since the parallel refresh may
            // have run before an origin was set.
            _ = RefreshDestinationLocations();
        }

        public async Task LoadDocumentAsync(Guid documentId)
        {
            // DocumentUtil.DocumentOPIncludes decides which related entities arrive; both checks
            // below throw so InitializeAsync or Save reports the problem.
            Document? document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentOPIncludes);
            if (document == null)
            {
                throw new Exception("Documento não encontrado");
            }

            if (document.DocumentLines == null)
            {
                throw new Exception("Documento sem linhas");
            }

            DocumentModel = new DocumentModel(document);
            // Series, origin and status are swapped for the instances held in this view model's
            // lists so they are the same objects as the list items; an origin not in the list
            // keeps the loaded object.
            DocumentModel.Series = this.Series.FirstOrDefault(s=>s.Id == DocumentModel.SeriesId);
            DocumentModel.OriginLocation = OriginLocations.FirstOrDefault(l => l.Id == DocumentModel.OriginLocationId) ?? DocumentModel.OriginLocation;
            
            if(DocumentModel.DocumentStatus != null)
            {
                var ds = DocumentStatuses.FirstOrDefault(ds => ds.Id == DocumentModel.DocumentStatusId);
                if ( ds == null)
                {
                    // A status not among the selectable ones is appended so the list still
                    // contains the document's current status.
                    DocumentStatuses.Add(DocumentModel.DocumentStatus);
                }
                else
                {
                    DocumentModel.DocumentStatus= ds;
                }
            }

            // Lines are split by type: planned consumption and internal use both go to
            // ComponentLines, byproducts to ByproductLines, and only the first production line is
            // kept.
            var byproductDocumentLines = document.DocumentLines.Where(dl => dl.DocumentLineType == DocumentLineType.DocumentLineByproduct);
            var componentDocumentLines = document.DocumentLines.Where(dl => dl.DocumentLineType == DocumentLineType.DocumentLinePlannedConsumption);
            var serviceDocumentLines = document.DocumentLines.Where(dl => dl.DocumentLineType == DocumentLineType.DocumentLineInternalUse);
            DocumentLine? productLine = document.DocumentLines.FirstOrDefault(dl => dl.DocumentLineType == DocumentLineType.DocumentLineProduction);

            ComponentLines.Clear();
            foreach (DocumentLine componentLine in componentDocumentLines)
            {
                ComponentLines.Add(new DocumentLineModel(componentLine));
            }
            foreach (DocumentLine serviceLine in serviceDocumentLines)
            {
                ComponentLines.Add(new DocumentLineModel(serviceLine));
            }

            ByproductLines.Clear();
            foreach (DocumentLine byproductLine in byproductDocumentLines)
            {
                ByproductLines.Add(new DocumentLineModel(byproductLine));
            }

            // ProductLine is set before ProductionQuantity so OnProductionQuantityChanged sees
            // equal quantities and does not rebuild the loaded lines; with no production line the
            // quantity falls back to 1.
            this.ProductLine = productLine == null ? null : new DocumentLineModel(productLine);
            ProductionQuantity = ProductLine?.Quantity ?? 1;
            
            DocumentTypeDocumentStatusMapping? documentTypeDocumentStatusMapping = _documentTypeDocumentStatusMappings.
                FirstOrDefault(m => m.DocumentTypeId == _opDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);

            // With no mapping for the current status the document is treated as closed.
            IsClosed = documentTypeDocumentStatusMapping?.IsFinal ?? true;

            await this.RefreshDestinationLocations();

            // Subscribing only after everything is set keeps loading from triggering
            // RefreshBOMLines and so replacing the stored lines.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
        }

        private void DocumentModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case (nameof(DocumentModel.Product)):
                    // A new product takes its first BOM and first packaging, or null when it has
                    // none, and then the planned lines are rebuilt.
                    DocumentModel.BOM = DocumentModel.Product?.BOMs?.FirstOrDefault();
                    DocumentModel.ProductPackaging = DocumentModel.Product?.ProductPackagings?.FirstOrDefault();
                    _ = RefreshBOMLines();
                    break;

                case (nameof(DocumentModel.ProductionDate)):
                    // The production date feeds the new lot's code and date, so the production
                    // line is rebuilt too.
                    _ = RefreshBOMLines();
                    break;

                case (nameof(DocumentModel.OriginLocation)):
                    // A new origin changes the building and the excluded location, so the
                    // destination list is recomputed.
                    RefreshDestinationLocations();
                    break;
            }
        }

        protected Product? ShowProductSearchWindow(ProductFilter? filter = null, string[]? includes = null)
        {
            // Opens a modal search; null is returned both on cancel and when no product was
            // picked.
            ProductSearchWindow productSearchWindow = new ProductSearchWindow(filter, includes, null);
            if (productSearchWindow.ShowDialog() == false || productSearchWindow.Result == null)
                return null;

            return productSearchWindow.Result;
        }

        public async Task<bool> OnReferenceLostFocus()
        {
            if (SelectedComponentLine == null)
                return false;

            // A blank reference opens the search window instead of a lookup; picking a product
            // loads it into the selected line.
            if (String.IsNullOrWhiteSpace(SelectedComponentLine.ProductReference))
            {
                var product = ShowProductSearchWindow();
                if (product == null)
                    return false;

                await LoadProduct(SelectedComponentLine, product.Id!.Value);

                return true;
            }

            // When the typed reference already matches the line's product nothing is reloaded.
            if (SelectedComponentLine.ProductReference == SelectedComponentLine.Product?.Reference)
            {
                return true;
            }

            string[] includes = ["UOM"];
            // An unknown reference returns false and leaves the line unchanged.
            Product? component = await _productService.FindByReferenceAsync(SelectedComponentLine.ProductReference, includes);
            if (component == null)
            {
                return false;
            }

            await LoadProduct(SelectedComponentLine, component.Id!.Value);
            return true;
        }

        /// <summary>
        /// Same flow as OnReferenceLostFocus, applied to the selected byproduct line.
        /// </summary>
        public async Task<bool> OnByproductReferenceLostFocus()
        {
            if (SelectedByproductLine == null)
                return false;

            if (String.IsNullOrWhiteSpace(SelectedByproductLine.ProductReference))
            {
                var product = ShowProductSearchWindow();
                if (product == null)
                    return false;

                await LoadProduct(SelectedByproductLine, product.Id!.Value);

                return true;
            }

            if (SelectedByproductLine.ProductReference == SelectedByproductLine.Product?.Reference)
                return true;

            Product? byproduct = await _productService.FindByReferenceAsync(SelectedByproductLine.ProductReference!);
            if (byproduct == null)
                return false;

            await LoadProduct(SelectedByproductLine, byproduct.Id!.Value);
            return true;
        }

        public async Task LoadProduct(DocumentLineModel documentLine, Guid productId)
        {
            string[] includes = ["EggProductionSystem", "UOM", "ProductType", "StockTrackingType"];
            // The product is re-fetched with these related entities whichever way it was found, so
            // the line always carries its UOM, type and stock tracking data.
            Product product = await _productService.FindByIdAsync(productId, includes);

            documentLine.Product = product;

            // Any previous allocations are replaced by one allocation holding the product with the
            // line's current quantity and UOM.
            documentLine.DocumentLineAllocations.Clear();
            documentLine.DocumentLineAllocations.Add(new DocumentLineAllocationModel
            {
                Product = product,
                Quantity = documentLine.Quantity,

                UOM = documentLine.UOM,
            });
        }

        /// <summary>The planned consumptions of the product's BOM for the production quantity, and the production line in a new lot.</summary>
        async Task RefreshBOMLines()
        {
            // If a later call starts while this one awaits, _bomRefresh moves on and this call
            // returns before adding lines; for example calls taking 5 and 6 leave only call 6
            // adding lines.
            int refresh = ++_bomRefresh;
            try
            {
                // Only planned consumption lines are removed; internal use lines the user added
                // stay. The ToList copy allows removing from ComponentLines while iterating.
                foreach (DocumentLineModel line in ComponentLines.Where(l => l.DocumentLineType == DocumentLineType.DocumentLinePlannedConsumption).ToList())
                    ComponentLines.Remove(line);
                ProductLine = null;
                // With no BOM the old planned lines and production line are already gone and
                // nothing replaces them.
                if (DocumentModel.BOM?.Id == null)
                    return;

                // The BOM is loaded with its lines' products, their types, lot types, stock
                // tracking and UOMs, and the product is re-fetched with its UOM for the production
                // line.
                BOM bom = (await _bomService.FindByIdAsync(DocumentModel.BOM.Id.Value, "Lines.Product.ProductType.LotType", "Lines.Product.StockTrackingType", "Lines.Product.UOM", "Lines.UOM"))!;
                Product product = (await _productService.FindByIdAsync(DocumentModel.Product!.Id!.Value, "UOM", "ProductType", "StockTrackingType"))!;
                // The stale check comes after both awaits, the only points where another call can
                // have started.
                if (refresh != _bomRefresh)
                    return;

                // Each BOM line is scaled by ProductionQuantity, using its own UOM or else the
                // product's; a BOM line of 2 with a production quantity of 5 gives a planned
                // consumption of 10.
                foreach (BOMLine bomLine in bom.Lines!)
                    ComponentLines.Add(NewLine(DocumentLineType.DocumentLinePlannedConsumption, bomLine.Product!, bomLine.UOM ?? bomLine.Product!.UOM, bomLine.Quantity * ProductionQuantity, null));

                // The production line carries a new lot whose code is the production date written
                // as year, month and day digits, with the production lot type, product, series and
                // production date.
                ProductLine = NewLine(DocumentLineType.DocumentLineProduction, product, product.UOM, ProductionQuantity, new Lot
                {
                    Code = $"{DocumentModel.ProductionDate:yyyyMMdd}", LotTypeId = _productionLotType.Id, ProductId = product.Id, SeriesId = DocumentModel.SeriesId, ProductionDate = DocumentModel.ProductionDate,
                });
            }
            catch (Exception ex)
            {
                // Errors are logged and shown but not rethrown, since callers discard this task.
                _logger.LogError(ex, "DocumentOPDetailVM.RefreshBOMLines");
                _messageDialogManager.Show(ex.Message, "Erro interno");
            }
        }

        /// <summary>
        /// Every line built here gets one allocation mirroring its product, UOM and quantity; only
        /// the production line passes a lot.
        /// </summary>
        static DocumentLineModel NewLine(DocumentLineType type, Product product, UOM? uom, decimal quantity, Lot? lot)
        {
            DocumentLineModel line = new() { DocumentLineType = type, Product = product, UOM = uom, Quantity = quantity };
            line.DocumentLineAllocations.Add(new DocumentLineAllocationModel { Product = product, UOM = uom, Quantity = quantity, Lot = lot });
            return line;
        }

        partial void OnProductionQuantityChanged(decimal value)
        {
            // Skips the rebuild when the production line already has this quantity, as when
            // LoadDocumentAsync sets it from the loaded line.
            if (ProductLine?.Quantity != value)
                _ = RefreshBOMLines();
        }

        /// <summary>
        /// Reaching the end of a row inserts a new component line after the selection and always
        /// reports success.
        /// </summary>
        public async Task<bool> OnEndOfLine()
        {
            await AddComponentLine();

            return true;
        }

        protected bool Validate(Document document)
        {
            // On failure the validator's reason is shown and the caller stops.
            ValidationResult validationResult = _documentValidator.Validate(document);
            if (!validationResult.IsValid)
            {
                _messageDialogManager.Show(validationResult.Reason, "Erro Validação", icon: MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        [RelayCommand]
        protected void ProductClear()
        {
            // Clearing the product fires the Product change handler, which clears the BOM and the
            // planned and production lines.
            DocumentModel.Product = null;
        }

        [RelayCommand]
        protected void ProductSearch()
        {
            // Only products with a BOM are offered, and BOMs and packagings are included so the
            // Product change handler can pick the first of each.
            ProductFilter filter = new ProductFilter { HasBOM = true };
            string[] includes = ["BOMs", "EggProductionSystem", "ProductType", "ProductPackagings"];

            Product? product = ShowProductSearchWindow(filter, includes);
            if (product == null)
                return;

            DocumentModel.Product = product;
        }

        [RelayCommand]
        public void LineDetails(DocumentLineModel? selectedLineModel)
        {
            if (selectedLineModel == null)
            {
                return;
            }

            // The dialog edits a clone, so cancelling leaves the grid line untouched.
            DocumentLine clonedLine = selectedLineModel.GetEntity().GetClone();
            var window = new DocumentLineDetailDialog(OperationType.ProductionIn, IsClosed, DocumentModel.Series, clonedLine, [], null, DocumentModel.OriginLocation.EggProducerCode, DocumentModel.OriginLocation, false);
            if (window.ShowDialog() == false || window.Result == null)
            {
                return;
            }

            // The line is looked up in ComponentLines, else in ByproductLines; a line in neither,
            // such as ProductLine, gives -1 and nothing is replaced.
            ObservableCollection<DocumentLineModel> lines = ComponentLines.Contains(selectedLineModel) ? ComponentLines : ByproductLines;
            int index = lines.IndexOf(selectedLineModel);
            if (index < 0)
            {
                return;
            }

            DocumentLineModel updatedLine = new DocumentLineModel(window.Result);
            // The line quantity becomes the sum of its allocations, so allocations of 4 and 6 give
            // 10.
            updatedLine.Quantity = updatedLine.DocumentLineAllocations.Sum(dla => dla.Quantity);

            // Replacing the item at the same index keeps the row position and notifies the grid of
            // the new object.
            lines.RemoveAt(index);
            lines.Insert(index, updatedLine);
        }

        [RelayCommand]
        public async Task AddComponentLine()
        {
            // New component lines are internal use, which keeps them removable and untouched by
            // RefreshBOMLines.
            DocumentLineModel newDocumentLine = new() { DocumentLineType = DocumentLineType.DocumentLineInternalUse };
            if (SelectedComponentLine == null)
            {
                ComponentLines.Add(newDocumentLine);
            }
            else
            {
                // The new line goes right after the selected one; selecting it lets editing
                // continue on it.
                int index = ComponentLines.IndexOf(SelectedComponentLine) + 1;
                ComponentLines.Insert(index, newDocumentLine);
            }

            this.SelectedComponentLine = newDocumentLine;

            await Task.CompletedTask;
        }

        [RelayCommand(CanExecute = nameof(CanRemoveComponentLine))]
        public async Task RemoveComponentLine()
        {
            if (SelectedComponentLine == null)
                return;

            // After removal the selection moves to the row now at that position, or the last row;
            // removing index 2 of three rows leaves two and selects min(2, 1) = 1.
            int index = ComponentLines.IndexOf(SelectedComponentLine);
            ComponentLines.Remove(SelectedComponentLine);

            if (ComponentLines.Count == 0)
                return;

            int newIndex = int.Min(index, ComponentLines.Count - 1);
            SelectedComponentLine = ComponentLines[newIndex];

            await Task.CompletedTask;
        }

        /// <summary>
        /// Planned consumption lines belong to the BOM and are only rebuilt or dropped by
        /// RefreshBOMLines, so they cannot be removed by hand.
        /// </summary>
        bool CanRemoveComponentLine()
        {
            if (SelectedComponentLine == null)
            {
                return false;
            }

            if (SelectedComponentLine.DocumentLineType == DocumentLineType.DocumentLinePlannedConsumption)
            {
                return false;
            }

            return true;
        }

        [RelayCommand]
        public async Task GridDoubleClick(DocumentLine selectedComponentLine)
        {
            await Task.CompletedTask;
        }

        [RelayCommand]
        public async Task Cancel()
        {
            // Only raises the request; the owner does the closing.
            RequestClose?.Invoke();
            await Task.CompletedTask;
        }

        [RelayCommand]
        public async Task AddByproductLine()
        {
            // Byproduct lines are always appended at the end, whatever is selected.
            DocumentLineModel newDocumentLine = new()
            {
                DocumentLineType = DocumentLineType.DocumentLineByproduct
            };

            ByproductLines.Add(newDocumentLine);

            await Task.CompletedTask;
        }

        [RelayCommand]
        public async Task RemoveByproductLine()
        {
            if (SelectedByproductLine == null)
                return;

            // The selection moves to the neighbouring row the same way as in RemoveComponentLine.
            int index = ByproductLines.IndexOf(SelectedByproductLine);
            ByproductLines.Remove(SelectedByproductLine);

            if (ByproductLines.Count == 0)
                return;

            int newIndex = int.Min(index, ByproductLines.Count - 1);
            SelectedByproductLine = ByproductLines[newIndex];

            await Task.CompletedTask;
        }

        [RelayCommand]
        public async Task Save(DocumentStatus? newDocumentStatus = null)
        {
            //Every allocation of the document lines goes to the document's DestinationLocation
            foreach (DocumentLineModel documentLine in ComponentLines.Concat(ByproductLines).Append(ProductLine).OfType<DocumentLineModel>())
            {
                foreach (DocumentLineAllocationModel documentLineAllocation in documentLine.DocumentLineAllocations)
                {
                    documentLineAllocation.DestinationLocation = DocumentModel.DestinationLocation;
                }
            }

            // This first entity is checked with only comment lines, default lines and lines that
            // have a product.
            Document document = DocumentModel.GetEntity();

            document.DocumentLines = document.DocumentLines.Where(dl => dl.DocumentLineType == DocumentLineType.DocumentLineComment ||
                                                  dl.DocumentLineType == DocumentLineType.DocumentLineDefault ||
                                                  dl.Product != null).ToList();

            // The requested status is set before validation so the validator checks the status
            // being saved.
            if (newDocumentStatus != null)
            {
                document.DocumentStatus = newDocumentStatus;
                document.DocumentStatusId = newDocumentStatus.Id;
            }

            if (!Validate(document))
            {
                return;
            }

            // After validation the lines are rebuilt from the component, byproduct and production
            // lines, keeping only those with a product.
            document.DocumentLines = ComponentLines.Concat(ByproductLines).Append(ProductLine).OfType<DocumentLineModel>()
                                                .Select(l => l.GetEntity()).Where(l => l.Product != null).ToList();

            // Chosen before saving, since an id is present only for a document that already
            // exists.
            string message = document.Id.HasValue ? "Registo Atualizado!" : "Registo Criado!";

            try
            {
                document = await _documentService.SaveDocumentAsync(document);
                // Reloading from storage replaces the model and lines with what was saved,
                // including the new id and the final or not final state.
                await LoadDocumentAsync(document.Id!.Value);

                _messageDialogManager.Show(message, "Successo", icon: MessageDialogIcon.Success);
            }
            catch (Exception ex)
            {
                // The message of each exception in the inner chain is collected, one per line, so
                // the dialog shows every cause.
                StringBuilder innerErrors = new();
                while (ex != null)
                {
                    innerErrors.AppendLine(ex.Message);
                    ex = ex.InnerException;
                }

                _messageDialogManager.Show("Erro: " + innerErrors, "Erro", icon: MessageDialogIcon.Error);
            }
        }

        [RelayCommand]
        public async Task SaveAndFinish()
        {
            // The "finished" status must be among DocumentStatuses; otherwise First throws before
            // Save runs.
            DocumentStatus documentStatus = DocumentStatuses.First(ds => ds.Code == "finished");

            await Save(documentStatus);
        }
    }
}
