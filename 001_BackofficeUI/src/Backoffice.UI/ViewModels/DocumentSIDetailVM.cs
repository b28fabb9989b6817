/*
 * Drives the WPF detail form for documents of the type coded "SI". It creates, loads, edits,
 * duplicates, cancels and saves one document at a time, and steps through other documents of the
 * same type and series. The constructor resolves its services from the service locator, subscribes
 * to product-updated events and starts InitializeAsync without awaiting it. InitializeAsync fills
 * the lookup lists first and then either prepares a blank document or loads the requested one.
 * Each reset or load replaces DocumentModel and hooks DocumentModel_PropertyChanged to it, which
 * sets HasChanges. Save turns the model back into an entity, validates and saves it, then reloads
 * the document.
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
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using System.Windows;

namespace Backoffice.UI.ViewModels
{
    public partial class DocumentSIDetailVM : ObservableObject
    {
        #region services

        /// <summary>
        /// Hub the product-updated handler is registered on in the constructor and removed from in
        /// UnregisterHandlers.
        /// </summary>
        private readonly IEntityEventStore _entityEventStore;
        private readonly SessionManager _sessionManager;
        private readonly IDocumentService _documentService;
        private readonly IDocumentStatusService _documentStatusService;
        private readonly IDocumentTypeService _documentTypeService;
        private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService;
        private readonly IHandlingUnitService _handlingUnitService;
        private readonly IHandlingUnitTypeService _handlingUnitTypeService;
        private readonly ILocationService _locationService;
        private readonly Microsoft.Extensions.Logging.ILogger<DocumentSIDetailVM> _logger;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IProductService _productService;
        private readonly ISeriesService _seriesService;
        private readonly ITerminalService _terminalService;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly IUOMService _uomService;
        /// <summary>
        /// Kept as a field so UnregisterHandlers can pass the same delegate instance that was
        /// registered; a new lambda with the same body would not match it.
        /// </summary>
        private readonly Action<EntityUpdatedEvent<Product>> _productUpdatedHandler;

        /// <summary>
        /// Filled by RefreshData and stays null until it finishes, which is why DocumentTitle and
        /// navigation null-check it. It is used for the title, the status lookups and navigation.
        /// </summary>
        private DocumentType _siDocumentType;
        /// <summary>
        /// Pallet type looked up by HandlingUnitType.PalletCode; PackLines stamps its id on every
        /// pallet it creates.
        /// </summary>
        private HandlingUnitType _palletHandlingUnitType;
        /// <summary>
        /// Terminal of the current session and its series; PrepareNewDocument preselects that
        /// series on new documents.
        /// </summary>
        private Terminal _terminal;
        private Series _terminalSeries;

        #endregion services

        #region fields

        /// <summary>
        /// Used by Validate on the entity built in Save.
        /// </summary>
        private readonly DocumentValidator _documentValidator = new DocumentValidator();
        /// <summary>
        /// Holds the mappings for every document type. GetInitialDocumentStatus and
        /// LoadDocumentAsync narrow them to _siDocumentType.Id to find the initial status and
        /// whether a status is final.
        /// </summary>
        private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = [];

        #endregion fields

        #region Properties

        /// <summary>
        /// Replacing this instance refreshes the title, edit mode and the Duplicate, Delete and
        /// AttachDocument buttons. Edits inside the model are tracked only through
        /// DocumentModel_PropertyChanged, so every path that assigns a new model must subscribe to
        /// it.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyCanExecuteChangedFor(nameof(AttachDocumentCommand))]
        [NotifyPropertyChangedFor(nameof(IsEditMode))]
        [NotifyPropertyChangedFor(nameof(DocumentTitle))]
        private DocumentModel documentModel = new DocumentModel();

        /// <summary>
        /// Destination handling units of the loaded allocations, plus pallets created by PackLines
        /// (Id null until saved); a copy is handed to the line detail dialog.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<HandlingUnit> _handlingUnits = new ObservableCollection<HandlingUnit>();

        /// <summary>
        /// Estados de documento disponíveis
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DocumentStatus> _documentStatuses = new ObservableCollection<DocumentStatus>();

        /// <summary>
        /// Only locations matching the HasStock filter, used to pick the destination location.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<Location> locations = new ObservableCollection<Location>();

        [ObservableProperty]
        public ObservableCollection<UOM> uoms = new ObservableCollection<UOM>();

        /// <summary>
        /// Series.FirstOrDefault lookups in PrepareNewDocument and LoadDocumentAsync rely on this
        /// list being filled first, so the selected series is an instance from this list.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<Series> series = new ObservableCollection<Series>();

        /// <summary>
        /// Linha selecionada no formulário
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
        [NotifyCanExecuteChangedFor(nameof(PackLinesCommand))]
        public DocumentLineModel selectedLine;

        /// <summary>
        /// Set to true by DocumentModel_PropertyChanged on any change to the current model.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private bool hasChanges;

        /// <summary>
        /// Comma-joined barcodes of SourceDocuments, rebuilt on every change to that collection.
        /// </summary>
        [ObservableProperty]
        private string sourceDocumentString = string.Empty;

        /// <summary>
        /// Documents that lines were attached from; the view sees them only through
        /// SourceDocumentString.
        /// </summary>
        private ObservableCollection<Document> SourceDocuments = new ObservableCollection<Document>();

        [ObservableProperty]
        public string confirmButtonBackground;

        [ObservableProperty]
        public bool isProductPackagingColumnVisible;

        [ObservableProperty]
        private string confirmButtonColor = string.Empty;

        /// <summary>
        /// True when the loaded status is final, or when no mapping exists for it; passed to the
        /// line detail dialog.
        /// </summary>
        [ObservableProperty]
        private bool isClosed;

        /// <summary>
        /// Recomputed by RefreshVisibilities after each reset, duplicate or load.
        /// </summary>
        [ObservableProperty]
        private bool isFinishButtonVisible;

        #endregion Properties

        #region computed properties

        public Window Window { get; set; }
        /// <summary>
        /// A saved document shows the type description followed by its barcode; an unsaved one
        /// shows "Criar" followed by the description.
        /// </summary>
        public string DocumentTitle =>
            DocumentModel.Id != null ?
            $"{_siDocumentType?.Description} {DocumentModel.Barcode}" :
            $"Criar {_siDocumentType?.Description}";

        /// <summary>
        /// A document counts as being edited once it has an Id, i.e. after a load or save.
        /// </summary>
        public bool IsEditMode => DocumentModel.Id.HasValue;

        /// <summary>
        /// Hidden for closed, canceled and confirmed; with no status every comparison is true, so
        /// the button shows.
        /// </summary>
        public bool ShowConfirmButton =>
            DocumentModel.DocumentStatus?.Code != "closed" && DocumentModel.DocumentStatus?.Code != "canceled" && DocumentModel.DocumentStatus?.Code != "confirmed";

        #endregion computed properties

        #region events

        /// <summary>
        /// InitializeAsync raises this after a failed start and Cancel raises it on request; the
        /// view is expected to close.
        /// </summary>
        public event Action? RequestClose;

        #endregion events

        /// <summary>
        /// A null documentId opens a blank document; otherwise that document is loaded once the
        /// lookups are in.
        /// </summary>
        public DocumentSIDetailVM(Guid? documentId = null)
        {
            #region services

            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
            _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
            _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
            _handlingUnitService = ServiceLocator.GetRequiredService<IHandlingUnitService>();
            _handlingUnitTypeService = ServiceLocator.GetRequiredService<IHandlingUnitTypeService>();
            _locationService = ServiceLocator.GetRequiredService<ILocationService>();
            _logger = ServiceLocator.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DocumentSIDetailVM>>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _productService = ServiceLocator.GetRequiredService<IProductService>();
            _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
            _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
            _uomService = ServiceLocator.GetRequiredService<IUOMService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            #endregion services

            // Keeps SourceDocumentString in step with every add, remove and clear.
            SourceDocuments.CollectionChanged += SourceDocuments_CollectionChanged;

            #region Register to events

            // Each product update reloads the products of all lines; the lambda discards the
            // returned task and does not wait for the reload.
            _productUpdatedHandler = evt =>
            {
                RefreshLines();
            };
            _entityEventStore.RegisterHandler<EntityUpdatedEvent<Product>>(_productUpdatedHandler);

            #endregion Register to events

            // Started without await so the constructor returns at once; failures are handled
            // inside InitializeAsync and never reach the caller.
            InitializeAsync(documentId);
        }

        /// <summary>
        /// After this, product updates no longer refresh the lines of this form.
        /// </summary>
        public void UnregisterHandlers()
        {
            _entityEventStore.UnregisterHandler(_productUpdatedHandler);
        }

        /// <summary>
        /// Example: source documents with barcodes A and B give "A, B"; an empty collection gives
        /// an empty string.
        /// </summary>
        private void SourceDocuments_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            SourceDocumentString = string.Join(", ", SourceDocuments.Select(d => d.Barcode));
        }

        /// <summary>
        /// Método async de inicialização sem bloquear o construtor
        /// </summary>
        private async Task InitializeAsync(Guid? documentId)
        {
            // Any failure in the lookups or the load is logged, shown in a dialog, and closes the
            // form.
            try
            {
                // Lookups must come first, because PrepareNewDocument and LoadDocumentAsync match
                // status, series and location against these lists.
                await RefreshData();

                if (documentId == null)
                {
                    PrepareNewDocument();
                    return;
                }

                await LoadDocumentAsync((Guid)documentId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DocumentSIDetailVM.InitializeAsync");
                _messageDialogManager.Show(ex.Message, "Erro interno", MessageDialogButton.OK, MessageDialogIcon.Error);
                RequestClose?.Invoke();
            }
        }

        /// <summary>
        /// The SI type and the mappings must be loaded before RefreshDocumentStatuses, which reads
        /// _siDocumentType.Id. The terminal must be in place before a new document picks its
        /// series. The last three lists do not depend on each other.
        /// </summary>
        protected async Task RefreshData()
        {
            var siDocumentTypes = await _documentTypeService.GetAllAsync();
            // First throws when no type has code "SI"; InitializeAsync reports this and closes.
            _siDocumentType = siDocumentTypes.First(t => t.Code == "SI");

            _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync();

            var handlingUnitTypes = await _handlingUnitTypeService.GetAllAsync();
            // Throws the same way when no pallet handling unit type exists.
            _palletHandlingUnitType = handlingUnitTypes.First(hut => hut.Code == HandlingUnitType.PalletCode);

            await RefreshDocumentStatuses();
            await RefreshTerminal();

            await Task.WhenAll(
                RefreshLocations(),
                RefreshSeries(),
                RefreshUOMs()
            );
        }

        protected async Task RefreshDocumentStatuses()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Keeps only mappings that carry a status and are marked selectable, in SortOrder.
                // Statuses left out here can still be appended by LoadDocumentAsync when a loaded
                // document uses one.
                var documentStatuses = (await _documentTypeDocumentStatusMappingService.GetByDocumentTypeIdAsync(_siDocumentType.Id!.Value, new[] { "DocumentStatus" }))
                                            .OrderBy(dsm => dsm.SortOrder)
                                            .Where(dsm => dsm.DocumentStatus != null && dsm.CanBeSelected)
                                            .Select(dsm => dsm.DocumentStatus)
                                            .ToList();

                // Cleared and refilled in place so bindings keep the same collection instance.
                DocumentStatuses.Clear();

                foreach (var documentStatus in documentStatuses)
                {
                    DocumentStatuses.Add(documentStatus);
                }
            });
        }

        protected async Task RefreshTerminal()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Casts require a terminal id on the session and a series id on the terminal; a
                // missing one throws and aborts initialization.
                _terminal = await _terminalService.FindByIdAsync((Guid)_sessionManager.TerminalId!);
                _terminalSeries = await _seriesService.FindByIdAsync((Guid)_terminal.SeriesId!);

            });
        }

        /// <summary>
        /// Recarrega os produtos das linhas (após edição de produto)
        /// </summary>
        protected async Task RefreshLines()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Each line with a product gets a freshly fetched product by the same id; lines
                // without a product are left alone.
                foreach (DocumentLineModel line in DocumentModel.DocumentLines)
                {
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
                var dataSource = await _seriesService.GetAllAsync(null, false);

                // The selected id is remembered and the selection cleared before the list is
                // rebuilt, then the matching instance is picked again. If that id is no longer in
                // the list, Series stays null.
                var selectedSeriesId = DocumentModel.Series?.Id;
                DocumentModel.Series = null;

                Series.Clear();

                foreach (var series in dataSource)
                {
                    Series.Add(series);
                }

                if (selectedSeriesId != null)
                {
                    DocumentModel.Series = Series.FirstOrDefault(s => s.Id == selectedSeriesId);
                }
            });
        }

        protected async Task RefreshUOMs()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                var dataSource = await _uomService.GetAllAsync(null, false);

                // Cleared and refilled in place like the other lookup lists.
                Uoms.Clear();

                foreach (var uom in dataSource)
                {
                    Uoms.Add(uom);
                }
            });
        }

        protected async Task RefreshLocations()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Same keep-and-reselect pattern as RefreshSeries, but the selection is cleared
                // before the fetch.
                var selectedLocationId = DocumentModel.DestinationLocation?.Id;
                DocumentModel.DestinationLocation = null;
                var dataSource = await _locationService.GetAllAsync(new LocationFilter { HasStock = true }, null, false);

                Locations.Clear();

                foreach (var location in dataSource)
                {
                    Locations.Add(location);
                }

                if (selectedLocationId != null)
                {
                    DocumentModel.DestinationLocation = Locations.FirstOrDefault(l => l.Id == selectedLocationId);
                }
            });
        }

        /// <summary>
        /// Finds the SI mapping flagged IsInitial, then returns the matching instance from
        /// DocumentStatuses. First throws if there is no such mapping or if that status is not
        /// among the selectable ones.
        /// </summary>
        private DocumentStatus GetInitialDocumentStatus()
        {
            var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _siDocumentType?.Id && m.IsInitial);
            return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
        }

        private void RefreshVisibilities()
        {
            // Hidden for closed, canceled, quality_control and finished; shown when there is no
            // status.
            IsFinishButtonVisible = DocumentModel.DocumentStatus?.Code != "closed" && DocumentModel.DocumentStatus?.Code != "canceled" && DocumentModel.DocumentStatus?.Code != "quality_control" && DocumentModel.DocumentStatus?.Code != "finished";
        }

        private void RefreshProductPackagingColumnVisibility()
        {
            // Shown only when at least one line has a product of type "packagedegg"; no lines
            // means hidden.
            IsProductPackagingColumnVisible = DocumentModel.DocumentLines.Any(dl => dl.Product?.ProductType?.Code == "packagedegg");
        }

        private void PrepareNewDocument()
        {
            // A new document dated today, with the SI type, the initial status and the terminal's
            // series; the series is null when it is absent from Series.
            DocumentModel = new DocumentModel
            {
                Date = DateTime.Today,
                DocumentType = _siDocumentType,
                DocumentStatus = GetInitialDocumentStatus(),
                Series = Series.FirstOrDefault(s => s.Id == _terminalSeries.Id)
            };

            IsClosed = false;
            // Clears the previous document's source documents and handling units.
            SourceDocuments.Clear(); HandlingUnits.Clear();

            // Subscribed after the initial values are set, so preparing the document does not set
            // HasChanges.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;

            RefreshVisibilities();
        }

        private void DuplicateDocument()
        {
            // Clone da entidade atual
            var document = DocumentModel.GetEntity();
            // With no Id, the next save creates a new record, and IsEditMode and CanDuplicate
            // become false.
            document.Id = null;

            // Remove alocações existentes do clone para forçar nova definição de clientes
            foreach (var line in document.DocumentLines ?? [])
            {
                line.DocumentLineAllocations = new List<DocumentLineAllocation>();
            }

            // Other header data carries over from the copied entity, while date and status are
            // reset below.
            DocumentModel = new DocumentModel(document);
            DocumentModel.Date = DateTime.Today;
            DocumentModel.DocumentStatus = GetInitialDocumentStatus();
            IsClosed = false;

            // Subscribed after the date and status reset, so those assignments do not set
            // HasChanges.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;

            RefreshProductPackagingColumnVisibility();

            RefreshVisibilities();
        }

        /// <summary>
        /// Replaces the current model with a fresh load. Used at start, after Save and Delete, and
        /// by the navigation commands.
        /// </summary>
        public async Task LoadDocumentAsync(Guid documentId)
        {
            // Related data loaded with the document, so the grid and the line dialog have products
            // with packaging, type and tracking, UOMs, and allocations with lot, handling units,
            // location and product.
            var includes = new[] {
                    nameof(Document.DocumentType),
                    nameof(Document.DocumentStatus),
                    nameof(Document.DestinationLocation),
                    nameof(Document.OriginLocation),
                    nameof(Document.Supplier),
                    $"{nameof(Document.DocumentLines)}",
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
            };

            var document = await _documentService.FindByIdAsync(documentId, includes)!;

            // Both exceptions propagate to the caller; InitializeAsync and Save turn them into
            // dialogs.
            if (document == null)
                throw new Exception("Documento não encontrado");

            if (document.DocumentLines == null)
                throw new Exception("Documento sem linhas");

            DocumentModel = new DocumentModel(document);
            // The loaded series and location are swapped for instances from the lookup lists so
            // the combo boxes can select them; an id missing from a list leaves null.
            DocumentModel.Series = Series.FirstOrDefault(s => s.Id == DocumentModel.SeriesId);
            DocumentModel.DestinationLocation = Locations.FirstOrDefault(l => l.Id == DocumentModel.DestinationLocationId);

            if (DocumentModel.DocumentStatus != null)
            {
                // A status outside the selectable list is appended so it still displays; otherwise
                // the model uses the list's instance.
                var dataSourceDocumentStatus = DocumentStatuses.FirstOrDefault(ds => ds.Id == DocumentModel.DocumentStatusId);

                if (dataSourceDocumentStatus == null)
                    DocumentStatuses.Add(DocumentModel.DocumentStatus);
                else
                    DocumentModel.DocumentStatus = dataSourceDocumentStatus;
            }

            // Destination handling unit ids from every allocation of every line; lines without
            // allocations add nothing.
            var handlingUnitIds = document.DocumentLines
                .SelectMany(l => l.DocumentLineAllocations ?? new List<DocumentLineAllocation>())
                .Where(r => r.DestinationHandlingUnitId != null)
                .Select(r => r.DestinationHandlingUnitId!.Value)
                .ToList();

            var dataSource = await _handlingUnitService.GetByIdsAsync(handlingUnitIds);

            HandlingUnits.Clear();

            foreach (var handlingUnit in dataSource)
            {
                HandlingUnits.Add(handlingUnit);
            }

            // Each origin document is listed once, even when many lines point to it.
            var originDocumentIds = document.DocumentLines
                   .Where(dl => dl.OriginDocumentId != null)
                   .Select(dl => dl.OriginDocumentId!.Value)
                   .Distinct()
                   .ToList();

            var filter = new DocumentFilter
            {
                Ids = originDocumentIds
            };

            var sourceDocuments = await _documentService.GetAllAsync(null, filter);

            SourceDocuments.Clear();

            foreach (var sourceDocument in sourceDocuments)
            {
                SourceDocuments.Add(sourceDocument);
            }

            // IsFinal of the SI mapping for the current status; with no mapping at all the
            // document is treated as closed.
            var documentStatusMapping = _documentTypeDocumentStatusMappings.FirstOrDefault(m => m.DocumentTypeId == _siDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
            IsClosed = documentStatusMapping?.IsFinal ?? true;

            // Subscribed last, so the assignments made during the load do not set HasChanges.
            DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;

            RefreshProductPackagingColumnVisibility();

            RefreshVisibilities();
        }

        /// <summary>
        /// A supplier change also re-evaluates AttachDocument, whose CanExecute needs a supplier.
        /// </summary>
        private void DocumentModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            HasChanges = true;

            if (e.PropertyName == nameof(DocumentModel.Supplier))
            {
                AttachDocumentCommand.NotifyCanExecuteChanged();
            }
        }

        #region Grid Commands

        /// <summary>
        /// Evento de double click em Celula referencia
        /// </summary>
        [RelayCommand]
        private async Task ReferenceDoubleClick()
        {
            // Does nothing without a selected line.
            if (SelectedLine == null)
                return;

            // Only an empty reference opens the product search; typed references are resolved in
            // OnReferenceLostFocus.
            if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
            {
                ProductSearchWindow productSearchWindow = new ProductSearchWindow(null);
                var result = productSearchWindow.ShowDialog();
                if (result != true || productSearchWindow.Result == null)
                    return;

                await LoadProduct(SelectedLine, productSearchWindow.Result.Id!.Value);
                return;
            }
        }

        /// <summary>
        /// Returns true when the line ends up with a matching product or the reference is
        /// unchanged. Returns false when there is no line, the search is cancelled, or no product
        /// has the typed reference.
        /// </summary>
        public async Task<bool> OnReferenceLostFocus()
        {
            if (SelectedLine == null)
                return false;

            //quando não existe texto abre-se a window de pesquisa
            if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
            {
                ProductSearchWindow productSearchWindow = new ProductSearchWindow(null);
                var result = productSearchWindow.ShowDialog();
                if (result != true || productSearchWindow.Result == null)
                    return false;

                await LoadProduct(SelectedLine, productSearchWindow.Result.Id!.Value);
                return true;
            }

            //Há texto, nada mudou não faz nada
            if (SelectedLine.ProductReference == (SelectedLine.Product?.Reference ?? ""))
            {
                return true;
            }

            //Há texto e mudou vai procurar correspondencia
            var product = await _productService.FindByReferenceAsync(SelectedLine.ProductReference);

            if (product == null)
                return false;

            await LoadProduct(SelectedLine, product.Id!.Value);
            return true;
        }

        /// <summary>
        /// Fetches the product with its related data and assigns it to the line, then resets the
        /// quantity, which defaults to 0.
        /// </summary>
        protected async Task LoadProduct(DocumentLineModel documentLine, Guid productId, decimal quantity = 0, string vendorLot = "")
        {
            string[] includes = {
                nameof(Product.EggProductionSystem),
                nameof(Product.ProductType),
                nameof(Product.ProductPackagings),
                nameof(Product.StockTrackingType),
                nameof(Product.UOM),
                };

            var product = await _productService.FindByIdAsync(productId, includes);

            documentLine.Product = product;
            documentLine.Quantity = quantity;

            // A new product may change whether any line is of type "packagedegg".
            RefreshProductPackagingColumnVisibility();
        }

        /// <summary>
        /// Adds a blank, selected line at the end; always returns true.
        /// </summary>
        public async Task<bool> OnEndOfLine()
        {
            await AddLine();

            return true;
        }

        #endregion Grid Commands

        #region Button Commands

        /// <summary>
        /// Builds the origin lines already on this document, grouped by origin document, so the
        /// search window can leave them out. The window call dereferences Series and Supplier, so
        /// both must be set.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAttachDocument))]
        public async Task AttachDocument()
        {
            //controlo das referencias ja usadas
            Dictionary<Guid, List<Guid>> referencesAlreadyUsed = new();
            foreach (var documentLine in DocumentModel.DocumentLines)
            {
                if (documentLine.OriginDocumentId != null && documentLine.OriginDocumentLineId != null)
                {
                    if (!referencesAlreadyUsed.ContainsKey(documentLine.OriginDocumentId.Value))
                        referencesAlreadyUsed.Add(documentLine.OriginDocumentId.Value, new());

                    // Example: two lines from document D with origin lines L1 and L2 give {D: [L1,
                    // L2]}.
                    referencesAlreadyUsed[documentLine.OriginDocumentId.Value].Add(documentLine.OriginDocumentLineId.Value);
                }
            }

            var documentRFSearchWindow = new DocumentRFSearchWindow(DocumentModel.Series!.Id!.Value, DocumentModel.Supplier!.Id!.Value, referencesAlreadyUsed);
            var dialogResult = documentRFSearchWindow.ShowDialog();
            // A null or false dialog result means cancelled.
            if (dialogResult == null || dialogResult == false)
                return;

            var document = documentRFSearchWindow.Result;

            if (document == null || document.DocumentLines == null)
            {
                return;
            }

            //guarda as linhas para selecionada
            List<Guid?> documentLineIds = document.DocumentLines.Select(dl => dl.Id).ToList();

            string[] includes = {
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}",
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}.{nameof(Product.ProductType)}",
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}.{nameof(Product.StockTrackingType)}",
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.UOM)}",
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}",
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.Lot)}",
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.DestinationHandlingUnit)}",
                $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.DocumentLineAllocations)}.{nameof(DocumentLineAllocation.UOM)}",
            };

            document = await _documentService.FindByIdAsync(document.Id!.Value, includes);

            if (document == null || document.DocumentLines == null)
            {
                return;
            }

            IEnumerable<DocumentLine> selectedDocumentLines = document.DocumentLines.Where(dl => documentLineIds.Contains(dl.Id));

            //adiciona a linha do documento de origem
            var line = DocumentModel.DocumentLines.FirstOrDefault(l => l.OriginDocumentId == document.Id && l.DocumentLineType == DocumentLineType.Document);

            int insertIndex = DocumentModel.DocumentLines.Count;

            if (line == null)
            {
                DocumentModel.DocumentLines.Add(new DocumentLineModel
                {
                    DocumentLineType = DocumentLineType.Document,
                    Description = "Referente ao documento " + document.Barcode,
                    OriginDocument = document
                });
                insertIndex = DocumentModel.DocumentLines.Count;
            }
            else
            {
                var lastLine = DocumentModel.DocumentLines.LastOrDefault(l => l.OriginDocumentId == document.Id);
                if (lastLine != null)
                {
                    // Example: header at index 3 with attached lines at 4 and 5 gives insertIndex
                    // 6.
                    insertIndex = DocumentModel.DocumentLines.IndexOf(lastLine) + 1;
                }
            }

            foreach (var documentLine in selectedDocumentLines)
            {
                // An origin line already attached is skipped, so attaching the same selection
                // twice adds nothing.
                var existingLine = DocumentModel.DocumentLines.FirstOrDefault(l => l.OriginDocumentLineId == documentLine.Id);

                if (existingLine != null)
                    continue;

                // The origin quantity becomes the ordered quantity and the received quantity
                // starts at 0. Origin document, line id and line number are recorded; Id and
                // LineNumber are cleared so the save creates a new line.
                documentLine.OrderedQuantity = documentLine.Quantity;
                documentLine.Quantity = 0;
                documentLine.OriginDocumentId = document.Id;
                documentLine.OriginDocumentLineNumber = documentLine.LineNumber;
                documentLine.LineNumber = 0;
                documentLine.OriginDocumentLineId = documentLine.Id;
                documentLine.Id = null;
                DocumentModel.DocumentLines.Insert(insertIndex, new DocumentLineModel(documentLine));
                insertIndex++;
            }
            // Selects the last line of the list, which is the inserted one only when insertion
            // happened at the end.
            SelectedLine = DocumentModel.DocumentLines.LastOrDefault()!;

            // Each source document is added once.
            if (SourceDocuments.FirstOrDefault(d => d.Id == document.Id) == null)
            {
                SourceDocuments.Add(document);
            }

            await Task.CompletedTask;
        }

        protected bool CanAttachDocument()
        {
            return DocumentModel.Supplier != null;
        }

        /// <summary>
        /// The dialog edits a clone, so cancelling leaves the grid line unchanged. On OK the line
        /// is replaced at the same index.
        /// </summary>
        [RelayCommand]
        public void LineDetails(DocumentLineModel selectedLineModel)
        {
            if (selectedLineModel == null)
                return;

            var selectedLine = selectedLineModel.GetEntity().GetClone();

            // The dialog works on a copy of the handling units; units it adds are merged back
            // below.
            var handlingUnits = HandlingUnits.ToList();
            DocumentLineDetailDialog documentLineDetailDialog = new DocumentLineDetailDialog(_siDocumentType.OperationType, IsClosed, DocumentModel.Series!, selectedLine, handlingUnits);
            bool? dialogResult = documentLineDetailDialog.ShowDialog();
            if (dialogResult != true || documentLineDetailDialog.Result == null)
            {
                return;
            }

            // If the line left the grid while the dialog was open, the result is dropped.
            int lineIndex = DocumentModel.DocumentLines.IndexOf(selectedLineModel);
            if (lineIndex < 0)
                return;

            foreach (var handlingUnit in handlingUnits)
            {
                if (!HandlingUnits.Contains(handlingUnit))
                    HandlingUnits.Add(handlingUnit);
            }

            var editedLine = new DocumentLineModel(documentLineDetailDialog.Result);
            // Example: allocations of 10 and 5 give a line quantity of 15.
            editedLine.Quantity = editedLine.DocumentLineAllocations.Sum(dla => dla.Quantity);

            // Remove and insert replace the item in the observable collection so the grid shows
            // the new model.
            DocumentModel.DocumentLines.RemoveAt(lineIndex);
            DocumentModel.DocumentLines.Insert(lineIndex, editedLine);
        }

        [RelayCommand]
        public async Task AddLine()
        {
            var line = new DocumentLineModel();

            DocumentModel.DocumentLines.Add(line);

            SelectedLine = line;

            await Task.CompletedTask;
        }

        [RelayCommand]
        public void PackLines()
        {
            // Allocations from every line that have no destination handling unit; all of them go
            // onto one new pallet.
            var linesToPack = DocumentModel.DocumentLines
                .SelectMany(dl => dl.DocumentLineAllocations)
                .Where(dla => dla.DestinationHandlingUnit == null)
                .ToList();

            if (linesToPack.Count() == 0)
            {
                _ = _messageDialogManager.Show("Não existem items para paletizar", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
                return;
            }

            // Highest counter among unsaved units plus one, or 1 when there are none. Example:
            // unsaved pallets 1 and 2 give 3 and the identifier "PAL0003".
            var lastPalletCounter = (HandlingUnits.Where(hu => hu.Id == null).Select(hu => (int?)hu.Counter).Max() ?? 0) + 1;
            var handlingUnit = new HandlingUnit { HandlingUnitTypeId = _palletHandlingUnitType.Id, Counter = lastPalletCounter, HandlingUnitIdentifier = "PAL" + lastPalletCounter.ToString("D4") };

            HandlingUnits.Add(handlingUnit);

            foreach (var line in linesToPack)
            {
                line.DestinationHandlingUnit = handlingUnit;
            }
        }

        /// <summary>
        /// True when at least one allocation still has no destination handling unit.
        /// </summary>
        private bool CanPackLines()
        {
            //existe algum que não esteja embalado
            if (!DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations).Any(dla => dla.DestinationHandlingUnit == null))
                return false;

            return true;
        }

        [RelayCommand(CanExecute = nameof(CanRemoveLine))]
        public void RemoveLine()
        {
            if (SelectedLine == null)
                return;
            // The index and origin data are read before removal; they drive the reselection and
            // the cascade below.
            int index = DocumentModel.DocumentLines.IndexOf(SelectedLine);
            var lineType = SelectedLine.DocumentLineType;
            var originDocumentId = SelectedLine.OriginDocumentId;

            DocumentModel.DocumentLines.Remove(SelectedLine);
            // Nothing left to cascade or select.
            if (DocumentModel.DocumentLines.Count == 0)
                return;

            // Se a linha removida era a linha-mãe de um documento (DocumentLineType.Document),
            // remove também todas as linhas físicas que pertencem a esse documento
            if (originDocumentId != null)
            {
                if (lineType == DocumentLineType.Document)
                {
                    var linesWithOrigin = DocumentModel.DocumentLines.Where(l => l.OriginDocumentId == originDocumentId).ToList();
                    foreach (var line in linesWithOrigin)
                    {
                        DocumentModel.DocumentLines.Remove(line);
                    }

                    // Remove o documento da coleção SourceDocuments
                    var sourceDoc = SourceDocuments.FirstOrDefault(d => d.Id == originDocumentId);
                    if (sourceDoc != null)
                    {
                        SourceDocuments.Remove(sourceDoc);
                    }
                }
                // Se removeu uma linha física e não existem mais físicos para este documento, remove também a linha-mãe
                else if (DocumentModel.DocumentLines.FirstOrDefault(l => l.OriginDocumentId == originDocumentId && l.DocumentLineType == DocumentLineType.Document) is not null
                    && !DocumentModel.DocumentLines.Any(l => l.OriginDocumentId == originDocumentId && l.DocumentLineType != DocumentLineType.Document))
                {
                    // The header is left with no item lines, so it and its source document are
                    // removed too.
                    var allLinesWithOrigin = DocumentModel.DocumentLines.Where(l => l.OriginDocumentId == originDocumentId).ToList();
                    foreach (var line in allLinesWithOrigin)
                    {
                        DocumentModel.DocumentLines.Remove(line);
                    }

                    var sourceDoc = SourceDocuments.FirstOrDefault(d => d.Id == originDocumentId);
                    if (sourceDoc != null)
                    {
                        SourceDocuments.Remove(sourceDoc);
                    }
                }
            }

            // Verifica se a coleção está vazia após as remoções em cascata
            if (DocumentModel.DocumentLines.Count == 0)
                return;

            // Example: removing index 4 of 5 lines leaves 4, so index min(4, 3) = 3 is selected.
            int newIndex = int.Min(index, DocumentModel.DocumentLines.Count - 1);
            SelectedLine = DocumentModel.DocumentLines[newIndex];
        }

        /// <summary>
        /// The command is available only while a line is selected.
        /// </summary>
        private bool CanRemoveLine()
        {
            if (SelectedLine == null)
                return false;

            return true;
        }

        [RelayCommand]
        public async Task GridDoubleClick(DocumentLine selectedLine)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Cancela edição, fechando o formulário sem gravar
        /// </summary>
        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Shows the validator's reason and returns false on failure.
        /// </summary>
        protected bool Validate(Document document)
        {
            var validationResult = _documentValidator.Validate(document);
            if (!validationResult.IsValid)
            {
                _ = _messageDialogManager.Show(validationResult.Reason, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Grava o documento na base de dados
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task<bool> Save()
        {
            if (!CanSave())
                return false;

            // Every allocation gets the header's destination location, overwriting any location
            // set per allocation.
            foreach (var line in DocumentModel.DocumentLines)
            {
                foreach (var allocation in line.DocumentLineAllocations)
                {
                    allocation.DestinationLocation = DocumentModel.DestinationLocation;
                }
            }

            var document = DocumentModel.GetEntity();
            // Keeps lines of type Empty or Document and any line with a product, so a blank row
            // added by OnEndOfLine is dropped before validation.
            document.DocumentLines = document.DocumentLines.Where(dl => dl.DocumentLineType == DocumentLineType.Empty || dl.DocumentLineType == DocumentLineType.Document || dl.Product != null).ToList();

            if (!Validate(document))
            {
                return false;
            }

            // Chosen before saving, since the save gives a new document its Id.
            string message = document.Id == null ? "Registo Criado!" : "Registo Atualizado!";
            try
            {
                document = await _documentService.SaveDocumentAsync(document);
                // Reloading brings in the values the service set and recomputes IsClosed and the
                // visibilities.
                await LoadDocumentAsync((Guid)document.Id);
                _ = _messageDialogManager.Show(message, "Successo", MessageDialogButton.OK, MessageDialogIcon.Success);
                return true;
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();

                // Every message down the InnerException chain goes on its own line, so a wrapped
                // cause is shown under its wrapper.
                while (ex != null)
                {
                    sb.AppendLine(ex.Message);
                    ex = ex.InnerException!;
                }

                _messageDialogManager.Show("Erro: " + sb?.ToString() ?? "", "Erro", MessageDialogButton.OK, MessageDialogIcon.Warning);

                return false;
            }
        }

        protected bool CanSave()
        {
            return true;
        }

        [RelayCommand]
        public async Task SaveAndQualityControl()
        {
            await Task.CompletedTask;
        }

        [RelayCommand]
        public async Task SaveAndFinish()
        {
            // First throws when "finished" is not among the selectable statuses. The status is set
            // before saving and restored if the save fails.
            var documentStatus = DocumentStatuses.First(ds => ds.Code == "finished");
            var oldStatus = DocumentModel.DocumentStatus;
            DocumentModel.DocumentStatus = documentStatus;

            var result = await Save();
            if (!result)
                DocumentModel.DocumentStatus = oldStatus;
        }
        #endregion Button Commands

        #region Navigation Commands

        [RelayCommand]
        private void New()
        {
            // Replaces the current document at once, whether or not HasChanges is set.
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
            // An unsaved document has nothing to cancel.
            if (DocumentModel.Id == null)
                return;

            var result = _messageDialogManager.Show("Tem a certeza que quer cancelar este documento?", "Confirmação", MessageDialogButton.OKCancel, MessageDialogIcon.Question);
            if (result != MessageDialogResult.OK)
                return;

            try
            {
                // The document is not deleted; its status is set to "canceled" through the
                // service, then it is reloaded to show that status.
                await _documentService.SetDocumentStatusAsync((Guid)DocumentModel.Id!, "canceled");
                await LoadDocumentAsync((Guid)DocumentModel.Id);
            }
            catch (Exception ex)
            {
                _messageDialogManager.Show("Erro ao cancelar documento: " + ex.Message, "Cancelar Documento", MessageDialogButton.OK, MessageDialogIcon.Warning);
            }
        }

        /// <summary>
        /// Only saved documents can be duplicated.
        /// </summary>
        protected bool CanDuplicate() => DocumentModel.Id.HasValue;

        /// <summary>
        /// Allowed for saved documents that are not already canceled.
        /// </summary>
        protected bool CanDelete()
        {
            if (DocumentModel.Id == null)
                return false;

            if (DocumentModel.DocumentStatus?.Code == "canceled")
                return false;

            return true;
        }

        [RelayCommand]
        private async Task First()
        {
            // Needs the SI type and a selected series; navigation stays within that type and
            // series.
            if (_siDocumentType == null || DocumentModel.Series == null)
                return;

            var document = await _documentService.GetFirstAsync(_siDocumentType.Id!.Value, DocumentModel.Series.Id!.Value);

            // No result, or the same document, leaves the form as it is.
            if (document == null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync((Guid)document.Id!);
        }

        [RelayCommand]
        private async Task Next()
        {
            // Next and Previous need the current saved document as their reference point.
            if (DocumentModel.Id == null)
                return;

            if (_siDocumentType == null || DocumentModel.Series == null)
                return;

            // The service returns the document after the current one in this type and series.
            var document = await _documentService.GetNextAsync(_siDocumentType.Id!.Value, DocumentModel.Series.Id!.Value, DocumentModel.Id.Value);

            if (document == null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync((Guid)document.Id!);
        }

        [RelayCommand]
        private async Task Previous()
        {
            // Requires a saved document, like Next.
            if (DocumentModel.Id == null)
                return;

            if (_siDocumentType == null || DocumentModel.Series == null)
                return;

            var document = await _documentService.GetPreviousAsync(_siDocumentType!.Id!.Value, DocumentModel.Series.Id!.Value, DocumentModel.Id.Value);

            if (document == null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync((Guid)document.Id!);
        }

        [RelayCommand]
        private async Task Last()
        {
            // Like First, but fetches the last document of the type and series.
            if (_siDocumentType == null || DocumentModel.Series == null)
                return;

            var document = await _documentService.GetLastAsync(_siDocumentType!.Id!.Value, DocumentModel.Series.Id!.Value);

            if (document == null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync((Guid)document.Id!);
        }

        #endregion
    }
}
