/*
 * Drives the detail screen for documents whose type code is "EX": it loads reference lists, then
 * either builds a new DocumentModel or loads a saved document into one. The edit commands work on
 * DocumentModel.DocumentLines. Users can add lines and look up products by reference. They can
 * import lines from origin documents found through a search window, and pack unassigned
 * allocations into a new pallet handling unit. Save works on a cloned entity: it filters lines,
 * validates, can ask for confirmation, persists through the document service and reloads the
 * result. RefreshData must finish before PrepareNewDocument or LoadDocumentAsync runs, because
 * both pick instances out of the loaded lists. Every replacement of DocumentModel re-subscribes
 * DocumentModel_PropertyChanged and re-raises the computed visibility properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using Backoffice.UI.Views;
using Backoffice.UI.Views.Dialogs;
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.Wpf.BackofficeWindows;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using Shared.Util;

namespace Backoffice.UI.ViewModels
{
    public partial class DocumentEXDetailVM : ObservableObject
    {
        /// <summary>
        /// Each service is resolved once in the constructor through ServiceLocator and kept for the
        /// lifetime of the view model.
        /// </summary>
        private readonly IEntityEventStore _entityEventStore;
        private readonly SessionManager _sessionManager;
        private readonly ICarrierService _carrierService;
        private readonly IDocumentService _documentService;
        private readonly IDocumentStatusService _documentStatusService;
        private readonly IDocumentTypeService _documentTypeService;
        private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService;
        private readonly IEggProductionSystemService _eggProductionSystemService;
        private readonly IHandlingUnitService _handlingUnitService;
        private readonly IHandlingUnitTypeService _handlingUnitTypeService;
        private readonly ILocationService _locationService;
        private readonly ILogger<DocumentEXDetailVM> _logger;
        private readonly ILotTypeService _lotTypeService;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IProductService _productService;
        private readonly IProductTypeService _productTypeService;
        private readonly ISeriesService _seriesService;
        private readonly ITerminalService _terminalService;
        private readonly IToastManager _toastManager;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly IUOMService _uomService;

        // data 
        private DocumentType? _exDocumentType = null;
        /// <summary>
        /// Pallet type looked up by HandlingUnitType.PalletCode; PackLines uses its Id for every
        /// handling unit it creates.
        /// </summary>
        private HandlingUnitType? _palletHandlingUnitType = null;
        /// <summary>
        /// Terminal of the current session, loaded by RefreshTerminal from
        /// SessionManager.TerminalId.
        /// </summary>
        private Terminal? _terminal;
        /// <summary>
        /// Either the terminal's own location or, when that location has a parent, the parent. Only
        /// one level is climbed. RefreshOriginLocations lists the children of this location.
        /// </summary>
        private Location? _terminalBuilding;
        /// <summary>
        /// Series configured on the terminal; PrepareNewDocument selects the matching instance from
        /// Series as the default for new documents.
        /// </summary>
        private Series? _terminalSeries;
        // ui properties;
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveAndFinishCommand))]
        [NotifyCanExecuteChangedFor(nameof(CancelDocumentCommand))]
        [NotifyCanExecuteChangedFor(nameof(PrintDocumentCommand))]
        [NotifyCanExecuteChangedFor(nameof(PrintPalletLabelsCommand))]
        [NotifyCanExecuteChangedFor(nameof(OriginDocumentSearchCommand))]
        [NotifyPropertyChangedFor(nameof(IsEditMode))]
        [NotifyPropertyChangedFor(nameof(DocumentTitle))]
        private DocumentModel documentModel = new DocumentModel();
        /// <summary>
        /// Destination handling units of the loaded document, plus units created by PackLines or by
        /// the line dialog. Units not yet saved have a null Id, and PackLines numbers its new units
        /// from their Counter values.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<HandlingUnit> handlingUnits = new ObservableCollection<HandlingUnit>();
        /// <summary>
        /// Statuses mapped to the EX type, in mapping SortOrder. LoadDocumentAsync appends a loaded
        /// document's status when it is not already here.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DocumentStatus> documentStatuses = new ObservableCollection<DocumentStatus>();
        /// <summary>
        /// Stock-holding children of the terminal building. A document's OriginLocation is swapped
        /// for the instance in this list so that selection matches.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<Location> originLocations = new ObservableCollection<Location>();
        [ObservableProperty]
        public ObservableCollection<UOM> uoms = new ObservableCollection<UOM>();
        /// <summary>
        /// Series list. RefreshSeries and LoadDocumentAsync point DocumentModel.Series at an
        /// instance from this list, matched by Id.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<Series> series = new ObservableCollection<Series>();
        [ObservableProperty]
        public ObservableCollection<Carrier> carriers = new ObservableCollection<Carrier>();
        /// <summary>
        /// Used only by Validate, which checks the cloned entity built in Save.
        /// </summary>
        private readonly DocumentValidator _documentValidator = new();
        /// <summary>
        /// Comma-separated barcodes of SourceDocuments, rebuilt by
        /// SourceDocuments_CollectionChanged on every add, remove or clear.
        /// </summary>
        [ObservableProperty]
        private string sourceDocumentString = string.Empty;
        /// <summary>
        /// Origin documents whose lines were imported into this document. They are kept in step
        /// with the lines by OriginDocumentSearch, RemoveLine, OriginDocumentClear and
        /// LoadDocumentAsync.
        /// </summary>
        private ObservableCollection<Document> SourceDocuments = new ObservableCollection<Document>();
        /// <summary>
        /// All type-to-status mappings from RefreshData. Their IsInitial and IsFinal flags decide
        /// the starting status and the IsClosed value.
        /// </summary>
        private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = new();

        /// <summary>
        /// Raised by Cancel and by InitializeAsync on failure; whoever subscribes is expected to
        /// close the window.
        /// </summary>
        public event Action? RequestClose;

        // Properties
        public Window? Window { get; set; }

        /// <summary>
        /// With an Id the title is the type description followed by the barcode; without one it is
        /// "Criar" followed by the description. It is re-raised whenever the DocumentModel property
        /// is replaced.
        /// </summary>
        public string DocumentTitle => DocumentModel.Id.HasValue
                        ? $"{_exDocumentType?.Description} {DocumentModel.Barcode}"
                        : $"Criar {_exDocumentType?.Description}";

        /// <summary>
        /// True once the model carries an Id, meaning it was loaded or saved. It is re-raised with
        /// DocumentModel.
        /// </summary>
        public bool IsEditMode => DocumentModel.Id.HasValue;

        /// <summary>
        /// True while the status code is "open" or "draft", so it can also be true for an unsaved
        /// new document. RefreshVisibilities raises its change.
        /// </summary>
        public bool IsConfirmButtonVisible => (DocumentModel.DocumentStatus?.Code == "open"
                 || DocumentModel.DocumentStatus?.Code == "draft");

        /// <summary>
        /// Same status test as IsConfirmButtonVisible, but it also requires a saved document,
        /// because cancelling works on a persisted record.
        /// </summary>
        public bool IsCancelDocumentButtonVisible => DocumentModel.Id.HasValue
            && (DocumentModel.DocumentStatus?.Code == "open"
                 || DocumentModel.DocumentStatus?.Code == "draft");

        /// <summary>
        /// A null documentId opens a blank new document; otherwise that document is loaded.
        /// InitializeAsync is started without awaiting, so the constructor returns before any data
        /// arrives, and failures are handled inside it.
        /// </summary>
        public DocumentEXDetailVM(Guid? documentId = null)
        {
            //SERVICES
            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
            _carrierService = ServiceLocator.GetRequiredService<ICarrierService>();
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
            _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
            _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
            _handlingUnitService = ServiceLocator.GetRequiredService<IHandlingUnitService>();
            _eggProductionSystemService = ServiceLocator.GetRequiredService<IEggProductionSystemService>();
            _handlingUnitTypeService = ServiceLocator.GetRequiredService<IHandlingUnitTypeService>();
            _locationService = ServiceLocator.GetRequiredService<ILocationService>();
            _logger = ServiceLocator.GetRequiredService<ILogger<DocumentEXDetailVM>>();
            _lotTypeService = ServiceLocator.GetRequiredService<ILotTypeService>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _productService = ServiceLocator.GetRequiredService<IProductService>();
            _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
            _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
            _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
            _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
            _uomService = ServiceLocator.GetRequiredService<IUOMService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            // Subscribed before initialization so that the SourceDocuments filled by
            // LoadDocumentAsync already update SourceDocumentString.
            SourceDocuments.CollectionChanged += SourceDocuments_CollectionChanged;

            InitializeAsync(documentId);
        }

        /// <summary>
        /// For example, source documents with barcodes "A1" and "B2" give "A1, B2"; an empty
        /// collection gives an empty string.
        /// </summary>
        private void SourceDocuments_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SourceDocumentString = string.Join(", ", SourceDocuments.Select(d => d.Barcode));
        }

        /// <summary>
        /// RefreshData runs first because PrepareNewDocument and LoadDocumentAsync look up
        /// statuses, series, carriers and locations in the lists it fills. Any exception is logged,
        /// shown in a dialog, and RequestClose is raised.
        /// </summary>
        private async Task InitializeAsync(Guid? documentId)
        {
            try
            {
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
                _logger.LogError(ex, "DocumentRMDetailVM.InitializeAsync");
                _messageDialogManager.Show(ex.Message, "Erro interno");
                RequestClose?.Invoke();
            }
        }

        /// <summary>
        /// First throws when no "EX" type or no pallet type exists, and InitializeAsync turns that
        /// into an error dialog. Statuses and terminal are awaited one after the other because they
        /// need _exDocumentType and feed _terminalBuilding. The remaining four lists do not depend
        /// on each other.
        /// </summary>
        protected async Task RefreshData()
        {
            var exDocumentTypes = await _documentTypeService.GetAllAsync();
            _exDocumentType = exDocumentTypes.First(t => t.Code == "EX");

            _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync();

            var handlingUnitTypes = await _handlingUnitTypeService.GetAllAsync();
            _palletHandlingUnitType = handlingUnitTypes.First(hut => hut.Code == HandlingUnitType.PalletCode);

            await RefreshDocumentStatuses();
            await RefreshTerminal();

            // Runs concurrently. RefreshOriginLocations needs _terminalBuilding, which is why
            // RefreshTerminal is awaited before this point.
            await Task.WhenAll(
                RefreshCarriersAsync(),
                RefreshOriginLocations(),
                RefreshSeries(),
                RefreshUOMs()
                );
        }
        
        /// <summary>
        /// Asks for mappings of the EX type with their DocumentStatus navigation included, orders
        /// them by SortOrder, drops mappings without a status, and replaces the collection contents
        /// through _uiThreadHelper.
        /// </summary>
        protected async Task RefreshDocumentStatuses()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                var includes = new[] { nameof(DocumentStatus) };
                var documentStatuses = (await _documentTypeDocumentStatusMappingService
                    .GetByDocumentTypeIdAsync(_exDocumentType!.Id.Value, includes))
                    .OrderBy(dsm => dsm.SortOrder)
                    .Where(dsm => dsm.DocumentStatus != null)
                    .Select(dsm => dsm.DocumentStatus!)
                    .ToList();
                DocumentStatuses.Clear();
                foreach (var documentStatus in documentStatuses)
                {
                    DocumentStatuses.Add(documentStatus);
                }
            });
        }

        /// <summary>
        /// Needs a session TerminalId and a terminal with both SeriesId and LocationId. Each is
        /// unwrapped with .Value, so a missing one throws into InitializeAsync.
        /// </summary>
        protected async Task RefreshTerminal()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value);
                _terminalSeries = await _seriesService.FindByIdAsync(_terminal!.SeriesId!.Value);
                _terminalBuilding = await _locationService.FindByIdAsync(_terminal!.LocationId!.Value);
                if (_terminalBuilding!.ParentId != null)
                {
                    _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding!.ParentId!.Value);
                }
            });
        }

        /// <summary>
        /// Fetches first and only then marshals the Clear and Add calls, so the bound collection is
        /// changed through _uiThreadHelper.
        /// </summary>
        protected async Task RefreshCarriersAsync()
        {
            var carriers = await _carrierService.GetAllAsync();
            _uiThreadHelper.RunOnUIThread(() =>
            {
                Carriers.Clear();
                foreach (var carrier in carriers)
                {
                    Carriers.Add(carrier);
                }
            });
        }

        /// <summary>
        /// Replaces the product of each line that has one with a fresh copy fetched by the same Id.
        /// Lines without a product are left alone.
        /// </summary>
        protected async Task RefreshLines()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                foreach (var l in DocumentModel.DocumentLines)
                {
                    if (l.Product != null)
                        l.Product = await _productService.FindByIdAsync(l.Product!.Id!.Value);
                }
            });
        }

        /// <summary>
        /// Remembers the selected series Id, clears the selection, repopulates the list and
        /// reselects by Id. The model then holds the list's own instance, or null when that Id is
        /// gone.
        /// </summary>
        protected async Task RefreshSeries()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                var series = await _seriesService.GetAllAsync();
                var selectedSeriesId = DocumentModel.Series?.Id;
                DocumentModel.Series = null;
                Series.Clear();
                foreach (var s in series)
                {
                    Series.Add(s);
                }
                if (selectedSeriesId != null)
                {
                    DocumentModel.Series = Series.FirstOrDefault(s => s.Id == selectedSeriesId);
                }
            });
        }

        /// <summary>
        /// Replaces the unit-of-measure list through _uiThreadHelper.
        /// </summary>
        protected async Task RefreshUOMs()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                var uoms = await _uomService.GetAllAsync();
                Uoms.Clear();
                foreach (var uom in uoms)
                {
                    Uoms.Add(uom);
                }
            });
        }

        /// <summary>
        /// Lists locations with stock under the terminal building. It keeps the previous selection
        /// when its Id is still present and otherwise falls back to the first location. For
        /// example, if the selected Id is absent from the new list, the first entry is chosen; with
        /// an empty list OriginLocation stays null.
        /// </summary>
        protected async Task RefreshOriginLocations()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                var filter = new LocationFilter
                {
                    HasStock = true,
                    ParentId = _terminalBuilding!.Id!.Value
                };
                var locations = await _locationService.GetAllAsync(filter);

                Guid? selectedPavilionId = null;
                if (DocumentModel.OriginLocation != null)
                {
                    selectedPavilionId = DocumentModel.OriginLocation.Id;
                }
                OriginLocations.Clear();
                foreach (var p in locations)
                {
                    OriginLocations.Add(p);
                }
                DocumentModel.OriginLocation = null;
                if (selectedPavilionId != null)
                {
                    DocumentModel.OriginLocation = OriginLocations.FirstOrDefault(p => p.Id == selectedPavilionId);
                }
                if (DocumentModel.OriginLocation == null && OriginLocations.Count() > 0)
                {
                    DocumentModel.OriginLocation = OriginLocations.FirstOrDefault();
                }
            });
        }


        /// <summary>
        /// Takes the first EX mapping flagged IsInitial and returns the matching instance from
        /// DocumentStatuses. Either First throws when nothing matches, so RefreshData must have
        /// run.
        /// </summary>
        private DocumentStatus GetInitialDocumentStatus()
        {
            var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _exDocumentType?.Id && m.IsInitial);
            return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
        }

        /// <summary>
        /// These two properties depend on DocumentModel.DocumentStatus but have no automatic
        /// notification, so they are raised by hand after each document change.
        /// </summary>
        private void RefreshVisibilities()
        {
            OnPropertyChanged(nameof(IsConfirmButtonVisible));
            OnPropertyChanged(nameof(IsCancelDocumentButtonVisible));
        }

        /// <summary>
        /// The packaging column shows when at least one line's product has the product type code
        /// "packagedegg".
        /// </summary>
        private void RefreshProductPackagingColumnVisibility()
        {
            IsProductPackagingColumnVisible = DocumentModel.DocumentLines
                .Any(dl => dl.Product?.ProductType?.Code == "packagedegg");
        }

        /// <summary>
        /// The new model starts with today's date, the EX type, the initial status and the
        /// terminal's series taken from Series. Its origin location prefers one that can store
        /// finished products, then falls back to the first. The handler is attached so that
        /// IsChanged drives Save and a customer change fills the delivery address.
        /// </summary>
        private void PrepareNewDocument()
        {
            DocumentModel = new DocumentModel
            {
                Date = DateTime.Today,
                DocumentType = _exDocumentType,
                DocumentStatus = GetInitialDocumentStatus(),
                Series = Series.FirstOrDefault(s => s.Id == _terminalSeries!.Id),
                OriginLocation = OriginLocations.FirstOrDefault(l => l.CanStoreFinishedProducts)
                ?? OriginLocations.FirstOrDefault(),
            };
            // New documents are always editable, so IsClosed is cleared.
            IsClosed = false;
            HandlingUnits.Clear();
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
            RefreshVisibilities();
        }

        /// <summary>
        /// Copies the current entity and clears its Id so that saving creates a new record.
        /// Allocations on every copied line are emptied, so lots and handling units are not carried
        /// over. Date and status restart at today and the initial status.
        /// </summary>
        private void DuplicateDocument()
        {
            var document = DocumentModel.GetEntity();
            document.Id = null;
            foreach (var l in (document.DocumentLines ?? new List<DocumentLine>()))
            {
                l.DocumentLineAllocations = new List<DocumentLineAllocation>();
            }
            DocumentModel = new DocumentModel(document);
            DocumentModel.Date = DateTime.Today;
            DocumentModel.DocumentStatus = GetInitialDocumentStatus();
            IsClosed = false;
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
            RefreshProductPackagingColumnVisibility();
            RefreshVisibilities();
        }

        /// <summary>
        /// Throws when the document is missing or has a null line list; InitializeAsync, Save and
        /// Delete catch these. Carrier and Series are replaced by the list instances with the same
        /// Id and become null when absent. OriginLocation keeps the loaded instance when the list
        /// has no match.
        /// </summary>
        public async Task LoadDocumentAsync(Guid documentId)
        {
            var document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentEXIncludes);
            if (document == null)
            {
                throw new Exception("Documento não encontrado");
            }
            if (document.DocumentLines == null)
            {
                throw new Exception("Documento sem linhas");
            }
            if (document.Carrier != null)
            {
                document.Carrier = Carriers.FirstOrDefault(c => c.Id == document.Carrier.Id);
            }
            if (document.Series != null)
            {
                document.Series = Series.FirstOrDefault(c => c.Id == document.Series.Id);
            }
            document.OriginLocation = OriginLocations.FirstOrDefault(l => l.Id == document.OriginLocationId) ?? document.OriginLocation;
            DocumentModel = new DocumentModel(document);
            if (DocumentModel.DocumentStatus != null)
            {//foi necessario este codigo porque os documentstatus podem vir de outros document types, logo nao estarao na lista
                // When found, the list instance replaces the loaded status so that selection
                // compares equal by reference.
                var entityDocumentStatus = DocumentStatuses.FirstOrDefault(ds => ds.Id == DocumentModel.DocumentStatusId);
                if (entityDocumentStatus == null)
                {
                    DocumentStatuses.Add(DocumentModel.DocumentStatus);
                }
                else
                {
                    DocumentModel.DocumentStatus = entityDocumentStatus;
                }
            }
            // Collects every allocation's destination handling unit Id across all lines. The
            // fetched units replace the HandlingUnits contents, which drops unsaved units from any
            // earlier document.
            var destinationHandlingUnitIds = document.DocumentLines
                .SelectMany(dl => dl.DocumentLineAllocations ?? [])
            .Where(dla => dla.DestinationHandlingUnitId != null)
             .Select(dla => dla.DestinationHandlingUnitId!.Value).ToList();
            var destinationHandlingUnits = await _handlingUnitService.GetByIdsAsync(destinationHandlingUnitIds);
            HandlingUnits.Clear();
            foreach (var destinationHandlingUnit in destinationHandlingUnits)
            {
                HandlingUnits.Add(destinationHandlingUnit);
            }

            // Distinct origin document Ids from the lines. Refilling SourceDocuments fires
            // CollectionChanged on each step, so SourceDocumentString ends up listing these
            // barcodes.
            var originDocumentIds = document.DocumentLines
                .Where(dl => dl.OriginDocumentId != null)
             .Select(dl => dl.OriginDocumentId!.Value)
             .Distinct()
             .ToList();
            var filter = new DocumentFilter { Ids = originDocumentIds };
            var originDocuments = await _documentService.GetAllAsync(null, filter);
            SourceDocuments.Clear();
            foreach (var d in originDocuments)
            {
                SourceDocuments.Add(d);
            }

            // IsClosed follows the IsFinal flag of the EX mapping for the current status. A status
            // with no EX mapping, such as one added from another type, counts as closed.
            var documentStatusMapping = _documentTypeDocumentStatusMappings.FirstOrDefault(m => m.DocumentTypeId == _exDocumentType?.Id
                && m.DocumentStatusId == DocumentModel.DocumentStatusId);
            IsClosed = documentStatusMapping?.IsFinal ?? true;

            // Attached only after the model is fully built, so the assignments above do not
            // trigger the handler.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
            RefreshProductPackagingColumnVisibility();
            RefreshVisibilities();
        }

        /// <summary>
        /// An IsChanged change re-evaluates CanSave. A Customer change re-evaluates
        /// CanOriginDocumentSearch and sets the delivery address to the customer's first address,
        /// or to null when there is none.
        /// </summary>
        private void DocumentModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DocumentModel.IsChanged))
                SaveCommand.NotifyCanExecuteChanged();
            if (e.PropertyName == nameof(DocumentModel.Customer))
            {
                OriginDocumentSearchCommand.NotifyCanExecuteChanged();
                DocumentModel.DeliveryCustomerAddress = DocumentModel.Customer?.CustomerAddresses?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Offers only active customers and includes their addresses so that
        /// DocumentModel_PropertyChanged can pick a delivery address. Closing the window without a
        /// result leaves the customer unchanged.
        /// </summary>
        [RelayCommand]
        private void CustomerSearch()
        {
            var includes = new[] { nameof(CustomerModel.CustomerAddresses) };
            var filter = new CustomerFilter { Active = true };
            var w = new CustomerSearchWindow(filter, includes);
            var dialogResult = w.ShowDialog();
            if (dialogResult == null || w.Result == null)
                return;

            DocumentModel.Customer = new CustomerModel(w.Result);
        }

        [RelayCommand]
        private void CustomerClear()
        {
            DocumentModel.Customer = null;
        }

        /// <summary>
        /// Opens a product search scoped to the origin location only when a line is selected, an
        /// origin location is set and the line's reference is blank. A non-blank reference is left
        /// to OnReferenceLostFocus.
        /// </summary>
        [RelayCommand]
        private async Task ReferenceDoubleClick()
        {
            if (SelectedLine == null)
                return;
            if (DocumentModel.OriginLocation == null)
                return;
            if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
            {
                var dialog = new ProductSearchWindow(null, null, DocumentModel.OriginLocation);
                var result = dialog.ShowDialog();
                if (result == null || result == false || dialog.Result == null)
                    return;
                await LoadProduct(SelectedLine, dialog.Result.Id!.Value);
            }
        }

        /// <summary>
        /// Returns true when the line ends up with a product matching its reference. For a blank
        /// reference it opens the search window. A reference equal to the current product's
        /// reference returns true without a lookup; otherwise it looks the product up by reference.
        /// It returns false when nothing is selected, no origin location is set, the search is
        /// cancelled or the reference is unknown.
        /// </summary>
        public async Task<bool> OnReferenceLostFocus()
        {
            if (SelectedLine == null)
                return false;
            if (DocumentModel.OriginLocation == null)
                return false;
            if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
            {
                var dialog = new ProductSearchWindow(null, null, DocumentModel.OriginLocation);
                var result = dialog.ShowDialog();
                if (result == null || result == false || dialog.Result == null)
                    return false;
                await LoadProduct(SelectedLine, dialog.Result.Id!.Value);
                return true;
            }

            if (SelectedLine.ProductReference == (SelectedLine.Product?.Reference ?? ""))
                return true;

            var product = await _productService.FindByReferenceAsync(SelectedLine.ProductReference!);
            if (product == null) return false;

            await LoadProduct(SelectedLine, product.Id!.Value);
            return true;
        }

        /// <summary>
        /// Fetches the product with its production system, type, packagings and stock tracking
        /// type. It then replaces all of the line's allocations with a single one carrying the
        /// line's current quantity and unit, and re-evaluates the packaging column.
        /// </summary>
        public async Task LoadProduct(DocumentLineModel documentLine, Guid productId)
        {
            string[]? includes = [nameof(Product.EggProductionSystem), nameof(Product.ProductType), nameof(Product.ProductPackagings), nameof(Product.StockTrackingType), nameof(DocumentLineAllocation.UOM)];
            var product = await _productService.FindByIdAsync(productId, includes);
            documentLine.Product = product;
            documentLine.DocumentLineAllocations.Clear();
            documentLine.DocumentLineAllocations.Add(new DocumentLineAllocationModel
            {
                Product = product,
                Quantity = documentLine.Quantity,
                UOM = documentLine.UOM,
            });
            RefreshProductPackagingColumnVisibility();
        }

        /// <summary>
        /// Copies the line quantity into its allocation only when the line has exactly one
        /// allocation and that allocation's quantity is not above zero. For example, a line
        /// quantity of 12 over an allocation of 0 sets 12, while an allocation of 5 is kept.
        /// </summary>
        [RelayCommand]
        private void QuantityLostFocus()
        {
            if (SelectedLine == null)
                return;
            if (SelectedLine.Quantity == 0 || SelectedLine.DocumentLineAllocations.Count() != 1)
            { return; }
            var allocation = SelectedLine.DocumentLineAllocations[0];
            if (allocation.Quantity > 0)
                return;
            allocation.Quantity = SelectedLine.Quantity;
        }

        /// <summary>
        /// Appends and selects an empty line. It always reports success so the grid can move to the
        /// new row.
        /// </summary>
        public async Task<bool> OnEndOfLine()
        {
            await AddLine();
            return true;
        }

        /// <summary>
        /// Needs both Series and Customer on the model; CanOriginDocumentSearch checks only
        /// Customer. The dictionary maps each origin document Id to its already imported line Ids,
        /// so the search window can hide them.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanOriginDocumentSearch))]
        public async Task OriginDocumentSearch()
        {
            /*******
             * isto é para nao deixar pesquisar a mesma linha varias vezes
             *****/
            var excludedDocumentLineIds = new Dictionary<Guid, List<Guid>>();
            foreach (var l in DocumentModel.DocumentLines)
            {
                if (l.OriginDocumentId != null && l.OriginDocumentLineId != null)
                {
                    if (!excludedDocumentLineIds.ContainsKey(l.OriginDocumentId!.Value))
                    {
                        excludedDocumentLineIds.Add(l.OriginDocumentId!.Value, new List<Guid>());
                    }
                    excludedDocumentLineIds[l.OriginDocumentId!.Value].Add(l.OriginDocumentLineId!.Value);
                }
            }
            // The search is limited to the document's series and customer, with the exclusions
            // built above.
            var w = new DocumentECSearchWindow(
               DocumentModel.Series!.Id!.Value,
               DocumentModel.Customer!.Id!.Value,
               excludedDocumentLineIds);
            var dialogResult = w.ShowDialog();
            if (dialogResult != true)
                return;
            var document = w.Result;
            if (document == null || document.DocumentLines == null)
                return;

            // These are the Ids of the lines the user picked. They are captured before the refetch
            // because the refetched document carries all of its lines.
            var documentLineIds = document.DocumentLines.Select(dl => dl.Id).ToList();
            string[] includes = [
                nameof(Document.DocumentType),
                nameof(Document.DocumentStatus),
                nameof(Document.OriginLocation),
                nameof(Document.Customer),
                nameof(Document.DocumentLines),
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}.{nameof(Product.ProductPackagings)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}.{nameof(Product.ProductType)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}.{nameof(Product.StockTrackingType)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.ProductPackaging)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.UOM)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.DestinationHandlingUnit)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.Lot)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.OriginHandlingUnit)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.OriginLocation)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.Product)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.Product)}.{nameof(Product.ProductType)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.Product)}.{nameof(Product.StockTrackingType)}",
                         $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.UOM)}",
            ];
            // feito porque o dialog return tem documento sem os campos, logo é necessario ir buscar o documento com os campos
            document = await _documentService.FindByIdAsync(document.Id!.Value, includes);
            if (document == null || document.DocumentLines == null)
                return;


            // Deferred query that keeps only the picked lines of the refetched document. It is
            // evaluated in the loop below.
            var originDocumentLines = document.DocumentLines
            .Where(dl => documentLineIds.Contains(dl.Id));
            // A PlaceholderIN line heads each imported origin document. If none exists, one is
            // appended and the lines go after it at the end. Otherwise they go after the last line
            // from that document. For example, with lines P(A), a1, a2, X, importing more from A
            // inserts at index 3, before X.
            var placeholderDocumentLine = DocumentModel.DocumentLines
                .FirstOrDefault(l =>
                    l.OriginDocumentId == document.Id
                    && l.DocumentLineType == DocumentLineType.PlaceholderIN);
            int position = DocumentModel.DocumentLines.Count;
            if (placeholderDocumentLine == null)
            {
                DocumentModel.DocumentLines.Add(new DocumentLineModel
                {
                    DocumentLineType = DocumentLineType.PlaceholderIN,
                    Description = $"Referente ao documento {document.Barcode}",
                    OriginDocument = document,
                });
                position = DocumentModel.DocumentLines.Count;
            }
            else
            {
                var lastDocumentLine = DocumentModel.DocumentLines.LastOrDefault(l =>
                l.OriginDocumentId == document.Id);
                if (lastDocumentLine != null)
                {
                    position = DocumentModel.DocumentLines.IndexOf(lastDocumentLine) + 1;
                }
            }

            // Lines already linked through OriginDocumentLineId are skipped, so re-importing adds
            // no duplicates. Each new line records the original quantity as OrderedQuantity,
            // starts at 0, keeps the origin Ids and line number, and gets a null Id and line
            // number 0 so it saves as a new line.
            foreach (var documentLine in originDocumentLines)
            {
                if (DocumentModel.DocumentLines
                    .FirstOrDefault(l => l.OriginDocumentLineId == documentLine.Id) == null)
                {
                    documentLine.OrderedQuantity = documentLine.Quantity;
                    documentLine.Quantity = 0;
                    documentLine.OriginDocumentId = document.Id;
                    documentLine.OriginDocumentLineNumber = documentLine.LineNumber;
                    documentLine.LineNumber = 0;
                    documentLine.OriginDocumentLineId = documentLine.Id;
                    documentLine.Id = null;
                    DocumentModel.DocumentLines.Insert(position, new DocumentLineModel(documentLine));
                    position++;
                }
            }
            // Selects the document's last line, which is not the last inserted one when the insert
            // position was in the middle.
            SelectedLine = DocumentModel.DocumentLines.LastOrDefault();
            
            // An origin document is recorded only once, however many times lines are imported from
            // it.
            if (SourceDocuments.FirstOrDefault(d => d.Id == document.Id) == null)
            {
                SourceDocuments.Add(document);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Re-evaluated when DocumentModel is replaced or its Customer changes.
        /// </summary>
        protected bool CanOriginDocumentSearch()
        {
            return DocumentModel.Customer != null;
        }

        /// <summary>
        /// Removes only the first source document, together with every line linked to it, including
        /// its placeholder.
        /// </summary>
        [RelayCommand]
        protected void OriginDocumentClear()
        {
            var originDocument = SourceDocuments.FirstOrDefault();
            if (originDocument == null)
                return;
            var originLines = DocumentModel.DocumentLines.Where(l => l.OriginDocumentId == originDocument.Id).ToList();
            foreach (var ol in originLines)
            {
                DocumentModel.DocumentLines.Remove(ol);
            }
            SourceDocuments.Remove(originDocument);
        }

        /// <summary>
        /// The dialog gets a clone of the line and a copy of HandlingUnits, so cancelling leaves
        /// the model untouched. On OK, units the dialog added to the copy are merged back. The line
        /// is replaced at the same index, with a quantity equal to the sum of its allocations; for
        /// example, allocations of 4 and 6 give 10. If the line has meanwhile left the collection,
        /// the result is discarded.
        /// </summary>
        [RelayCommand]
        public void LineDetails(DocumentLineModel? selectedLineModel)
        {
            if (selectedLineModel == null)
                return;
            var selectedLine = selectedLineModel.GetEntity().GetClone();
            var handlingUnits = HandlingUnits.ToList();
            var dialog = new DocumentLineDetailDialog(_exDocumentType!.OperationType, IsClosed, DocumentModel.Series, selectedLine, handlingUnits, null, null, DocumentModel.OriginLocation, false);
            var result = dialog.ShowDialog();
            if (result == null || result == false || dialog.Result == null) return;

            var position = DocumentModel.DocumentLines.IndexOf(selectedLineModel);
            if (position < 0)
                return;
            foreach (var hu in handlingUnits)
            {
                if (!HandlingUnits.Contains(hu))
                {
                    HandlingUnits.Add(hu);
                }
            }
            var documentLine = new DocumentLineModel(dialog.Result);
            documentLine.Quantity = documentLine.DocumentLineAllocations.Sum(dla => dla.Quantity);
            DocumentModel.DocumentLines.RemoveAt(position);
            DocumentModel.DocumentLines.Insert(position, documentLine);
        }

        /// <summary>
        /// Appends an empty line and selects it so that editing continues on the new row.
        /// </summary>
        [RelayCommand]
        public async Task AddLine()
        {
            var line = new DocumentLineModel();
            DocumentModel.DocumentLines.Add(line);
            SelectedLine = line;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Changing the selection re-evaluates the RemoveLine and PackLines commands.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
        [NotifyCanExecuteChangedFor(nameof(PackLinesCommand))]
        public DocumentLineModel? selectedLine;

        /// <summary>
        /// Puts every allocation that has no destination unit onto one new pallet. The counter is
        /// the highest Counter among unsaved handling units plus one, and saved units are ignored.
        /// For example, unsaved counters 1 and 2 give 3 and the identifier "SSCC00000003"; with no
        /// unsaved units the counter is 1.
        /// </summary>
        [RelayCommand]
        public void PackLines()
        {
            var unpackedDocumentLines = DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations)
                .Where(dla => dla.DestinationHandlingUnit == null)
                .ToList();
            if (unpackedDocumentLines.Count() == 0)
            {
                _messageDialogManager.Show(
                    "Não existem produtos para paletizar",
                    "Erro Validação",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                return;
            }

            var nextCounter = (HandlingUnits.Where(hu => hu.Id == null).Max(hu => (int?)hu.Counter) ?? 0) + 1;
            var newHandlingUnit = new HandlingUnit
            {
                HandlingUnitTypeId = _palletHandlingUnitType!.Id,
                Counter = nextCounter,
                HandlingUnitIdentifier = "SSCC" + nextCounter.ToString("D8")
            };
            HandlingUnits.Add(newHandlingUnit);

            foreach (var dla in unpackedDocumentLines)
            {
                dla.DestinationHandlingUnit = newHandlingUnit;
            }
        }

        /// <summary>
        /// True when at least one allocation on any line has no destination handling unit.
        /// </summary>
        private bool CanPackLines()
        {
            var unpackedDocumentLines = DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations)
                .Where(dla => dla.DestinationHandlingUnit == null).ToList();
            if (unpackedDocumentLines.Any() == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removing a placeholder also removes all lines and the source document of that origin.
        /// Removing the last real line of an origin removes its placeholder and source document as
        /// well. Selection then stays at the same index, clamped to the end; for example, removing
        /// index 4 of 5 lines selects min(4, 3) = 3.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRemoveLine))]
        public void RemoveLine()
        {
            if (SelectedLine == null)
                return;

            var selectedLinePosition = DocumentModel.DocumentLines.IndexOf(SelectedLine);
            var selectedLineDocumentLineType = SelectedLine.DocumentLineType;
            var originDocumentId = SelectedLine.OriginDocumentId;
            DocumentModel.DocumentLines.Remove(SelectedLine);
            if (DocumentModel.DocumentLines.Count == 0)
                return;

            if (originDocumentId != null)
            {
                if (selectedLineDocumentLineType == DocumentLineType.PlaceholderIN)
                {
                    var originLines = DocumentModel.DocumentLines.Where(l => l.OriginDocumentId == originDocumentId).ToList();
                    foreach (var ol in originLines)
                    {
                        DocumentModel.DocumentLines.Remove(ol);
                    }
                    var document = SourceDocuments.FirstOrDefault(d => d.Id == originDocumentId);
                    if (document != null)
                    {
                        SourceDocuments.Remove(document);
                    }
                }
                else
                {
                    var placeholderINLine = DocumentModel.DocumentLines.FirstOrDefault(l =>
                       l.OriginDocumentId == originDocumentId
                       && l.DocumentLineType == DocumentLineType.PlaceholderIN
                     );
                    if (placeholderINLine != null && DocumentModel.DocumentLines.Any(l =>
                        l.OriginDocumentId == originDocumentId
                        && l.DocumentLineType != DocumentLineType.PlaceholderIN)
                        == false)

                    {
                        var originLines = DocumentModel.DocumentLines.Where(l => l.OriginDocumentId == originDocumentId).ToList();
                        foreach (var ol in originLines)
                        {
                            DocumentModel.DocumentLines.Remove(ol);
                        }
                        var document = SourceDocuments.FirstOrDefault(d => d.Id == originDocumentId);
                        if (document != null)
                        {
                            SourceDocuments.Remove(document);
                        }

                    }
                }
            }
            if (DocumentModel.DocumentLines.Count == 0)
                return;

            var newPosition = int.Min(selectedLinePosition, DocumentModel.DocumentLines.Count - 1);
            SelectedLine = DocumentModel.DocumentLines[newPosition];
        }

        private bool CanRemoveLine()
        {
            return SelectedLine != null;
        }

        /// <summary>
        /// Completes at once with no effect.
        /// </summary>
        [RelayCommand]
        public async Task GridDoubleClick(DocumentLine? selectedLine)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Raises RequestClose without saving.
        /// </summary>
        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Shows the validator's reason in an error dialog and returns false when the document is
        /// invalid.
        /// </summary>
        protected bool Validate(Document document)
        {
            var result = _documentValidator.Validate(document);
            if (!result.IsValid)
            {
                _messageDialogManager.Show(
                    result.Reason!,
                    "Erro Validação",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works on a clone so that filtering and the status change never touch the edited model.
        /// Lines without a product are dropped unless they are placeholders. When finishing, any
        /// line whose OrderedQuantity exceeds its allocated total asks for confirmation; for
        /// example, ordered 10 and allocated 7 prompts. After saving, the document is reloaded from
        /// the returned Id, which resets the model, IsClosed and the lists.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save(DocumentStatus? newDocumentStatus = null)
        {
            var document = DocumentModel.GetEntity().GetClone();
            document.DocumentLines = document.DocumentLines!
                .Where(dl => dl.DocumentLineType == DocumentLineType.PlaceholderOUT
                || dl.DocumentLineType == DocumentLineType.PlaceholderIN
                || dl.Product != null)
                .ToList();
            if (newDocumentStatus != null)
            {
                document.DocumentStatus = newDocumentStatus;
                document.DocumentStatusId = newDocumentStatus.Id;
            }
            if (!Validate(document))
            {
                return;
            }
            if (document.DocumentStatus!.Code == "finished")
            {
                if (document.DocumentLines.Any(dl => dl.OrderedQuantity > (dl.DocumentLineAllocations ?? new List<DocumentLineAllocation>()).Sum(dla => dla.Quantity))
                    && _messageDialogManager.Show(
                        "Existem linha não satisfeitas\n Tem a certeza que quer fechar o documento?",
                        "Confirmação",
                        MessageDialogButton.YesNo,
                        MessageDialogIcon.Warning) == MessageDialogResult.No)
                {
                    return;
                }
            }

            // Chosen before saving, while a null Id still shows that the record is new.
            var message = document.Id == null
                ? "Registo Criado!"
                : "Registo Atualizado!";
            try
            {
                document = await _documentService.SaveDocumentAsync(document);
                await LoadDocumentAsync((Guid)document.Id!);
                _toastManager.Show(message, "Successo", "WindowArea");
            }
            catch (Exception ex)
            {
                // Walks the inner exception chain, so an outer "A" wrapping an inner "B" shows "A"
                // and "B" on separate lines.
                var sb = new StringBuilder();
                while (ex != null)
                {
                    sb.AppendLine(ex.Message);
                    ex = ex.InnerException!;
                }
                _messageDialogManager.Show("Erro: " + sb, "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
            }
        }

        /// <summary>
        /// Save is enabled only while the model reports unsaved changes;
        /// DocumentModel_PropertyChanged keeps this current.
        /// </summary>
        protected bool CanSave()
        {
            return DocumentModel.IsChanged;
        }

        /// <summary>
        /// Saves with the "finished" status taken from DocumentStatuses. First throws if the EX
        /// type has no such status.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveAndFinish))]
        public async Task SaveAndFinish()
        {
            var finalDocumentStatus = DocumentStatuses.First(ds => ds.Code == "finished");
            await Save(finalDocumentStatus);
        }

        /// <summary>
        /// Finishing is allowed only from the "draft" or "open" status.
        /// </summary>
        protected bool CanSaveAndFinish()
        {
            if (DocumentModel.DocumentStatus == null)
                return false;
            var allowedDocumentStatuses = new List<string> { "draft", "open" };
            if (!allowedDocumentStatuses.Contains(DocumentModel.DocumentStatus.Code))
                return false;
            return true;
        }

        /// <summary>
        /// Asks for confirmation, then saves the current edits together with the "canceled" status.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCancelDocument))]
        public async Task CancelDocument()
        {
            if (_messageDialogManager.Show(
                "Tem a certeza que quer cancelar este documento?\nEsta ação não pode ser anulada.",
                "Confirmação",
                MessageDialogButton.OKCancel,
                MessageDialogIcon.Warning) != MessageDialogResult.OK)
            {
                return;
            }
            var finalDocumentStatus = DocumentStatuses.First(ds => ds.Code == "canceled");
            await Save(finalDocumentStatus);
        }

        /// <summary>
        /// Same rule as CanSaveAndFinish: only from "draft" or "open".
        /// </summary>
        protected bool CanCancelDocument()
        {
            if (DocumentModel.DocumentStatus == null)
                return false;
            var allowedDocumentStatuses = new List<string> { "draft", "open" };
            if (!allowedDocumentStatuses.Contains(DocumentModel.DocumentStatus.Code))
                return false;
            return true;
        }

        /// <summary>
        /// Printing needs a saved Id. The dialog is owned by the view's Window when one is set.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrintDocument))]
        private void PrintDocument()
        {
            if (!DocumentModel.Id.HasValue) return;
            var dialog = new DocumentPrintDialog(DocumentModel.Id.Value) { Owner = Window };
            dialog.ShowDialog();
        }

        private bool CanPrintDocument()
        {
            if (DocumentModel.Id == null)
                return false;
            return true;
        }

        /// <summary>
        /// Pallet label printing also needs a saved document Id.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrintPalletLabels))]
        private void PrintPalletLabels()
        {
            if (!DocumentModel.Id.HasValue) return;
            var dialog = new PalletLabelsPrintDialog(DocumentModel.Id.Value) { Owner = Window };
            dialog.ShowDialog();
        }

        private bool CanPrintPalletLabels()
        {
            if (DocumentModel.Id == null)
                return false;
            return true;

        }

        /// <summary>
        /// Discards the current model and starts a blank document.
        /// </summary>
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

        /// <summary>
        /// Only saved documents can be duplicated.
        /// </summary>
        protected bool CanDuplicate() => DocumentModel.Id.HasValue;

        /// <summary>
        /// Sets the "canceled" status through the service by Id instead of saving the model, then
        /// reloads. Unsaved edits are therefore replaced by the stored state.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDelete))]
        private async Task Delete()
        {
            if (DocumentModel.Id == null)
                return;

            if (_messageDialogManager.Show("Tem a certeza que quer cancelar este documento?", "Confirmação",
                MessageDialogButton.OKCancel,
                MessageDialogIcon.Warning) != MessageDialogResult.OK)
            {
                return;
            }
            try
            {
                await _documentService.SetDocumentStatusAsync(DocumentModel.Id.Value, "canceled");
                await LoadDocumentAsync(DocumentModel.Id.Value);
            }
            catch (Exception ex)
            {
                _messageDialogManager.Show("Erro ao cancelar documento: " + ex.Message,
                    "Cancelar Documento",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
            }
        }

        /// <summary>
        /// Disabled for unsaved documents and for documents already canceled.
        /// </summary>
        protected bool CanDelete()
        {
            if (DocumentModel.Id == null)
                return false;
            if (DocumentModel.DocumentStatus?.Code == "canceled")
                return false;
            return true;
        }

        /// <summary>
        /// Navigation is scoped to the EX type and the current series. Nothing is reloaded when the
        /// result is the document already shown.
        /// </summary>
        [RelayCommand]
        private async Task First()
        {
            if (_exDocumentType == null || DocumentModel.Series == null)
                return;
            var document = await _documentService.GetFirstAsync(_exDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value);
            if (document == null || document.Id == DocumentModel.Id)
                return;
            await LoadDocumentAsync(document.Id!.Value);
        }


        /// <summary>
        /// Needs a saved document, because its Id is the anchor for finding the next one.
        /// </summary>
        [RelayCommand]
        private async Task Next()
        {
            if (DocumentModel.Id == null)
                return;
            if (_exDocumentType == null || DocumentModel.Series == null)
                return;
            var document = await _documentService.GetNextAsync(_exDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value, DocumentModel.Id!.Value);
            if (document == null || document.Id == DocumentModel.Id)
                return;
            await LoadDocumentAsync(document.Id!.Value);
        }

        /// <summary>
        /// Same as Next but in the other direction, anchored on the current Id.
        /// </summary>
        [RelayCommand]
        private async Task Previous()
        {
            if (DocumentModel.Id == null)
                return;
            if (_exDocumentType == null || DocumentModel.Series == null)
                return;
            var document = await _documentService.GetPreviousAsync(_exDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value, DocumentModel.Id!.Value);
            if (document == null || document.Id == DocumentModel.Id)
                return;
            await LoadDocumentAsync(document.Id!.Value);
        }


        /// <summary>
        /// Like First, it needs only a type and a series, so it also works from an unsaved
        /// document.
        /// </summary>
        [RelayCommand]
        private async Task Last()
        {
            if (_exDocumentType == null || DocumentModel.Series == null)
                return;
            var document = await _documentService.GetLastAsync(_exDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value);
            if (document == null || document.Id == DocumentModel.Id)
                return;
            await LoadDocumentAsync(document.Id!.Value);
        }

        /// <summary>
        /// Set from the status mapping in LoadDocumentAsync, cleared for new and duplicated
        /// documents, and passed to the line dialog.
        /// </summary>
        [ObservableProperty]
        private bool isClosed;

        /// <summary>
        /// Updated by RefreshProductPackagingColumnVisibility whenever line products change or a
        /// document is loaded.
        /// </summary>
        [ObservableProperty]
        public bool isProductPackagingColumnVisible;
    }

}
