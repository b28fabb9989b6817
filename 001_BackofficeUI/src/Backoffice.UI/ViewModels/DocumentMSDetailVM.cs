/*
 * Backs a WPF window for creating, editing, duplicating, cancelling and browsing documents of the
 * type whose code is "MS", which move stock from an origin location to a destination location
 * under the terminal's building. The constructor resolves its services, subscribes to product
 * update events and starts InitializeAsync. InitializeAsync first loads reference data through
 * RefreshData and only then prepares a blank document or loads a stored one. Every path that
 * replaces DocumentModel reattaches DocumentModel_PropertyChanged, so a change of origin rebuilds
 * the destination list. Lines get product data through LoadProduct, and PackLines groups them onto
 * new pallets. Save stamps the header locations on every allocation, drops lines without a
 * product, validates, saves and reloads the stored document.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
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
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Events;
using Shared.DI.Infrastructure;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public partial class DocumentMSDetailVM : ObservableObject
{
    #region Fields

    /// <summary>
    /// Source of entity update events; the product handler registered in the constructor stays on
    /// it until UnregisterHandlers is called.
    /// </summary>
    private readonly IEntityEventStore _entityEventStore;

    private readonly SessionManager _sessionManager;

    private readonly IDocumentService _documentService;

    private readonly IDocumentStatusService _documentStatusService;

    private readonly IDocumentTypeService _documentTypeService;

    private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService;

    private readonly IEggProductionSystemService _eggProductionSystemService;

    private readonly IHandlingUnitService _handlingUnitService;

    private readonly IHandlingUnitTypeService _handlingUnitTypeService;

    private readonly ILocationService _locationService;

    private readonly ILogger<DocumentMSDetailVM> _logger;

    private readonly ILotTypeService _lotTypeService;

    private readonly IMessageDialogManager _messageDialogManager;

    private readonly IProductService _productService;

    private readonly IProductTypeService _productTypeService;

    private readonly ISeriesService _seriesService;

    private readonly ITerminalService _terminalService;

    private readonly IUIThreadHelper _uiThreadHelper;

    private readonly IUOMService _uomService;


    /// <summary>
    /// Checked by Validate right before saving, after lines without a product have been dropped.
    /// </summary>
    private readonly DocumentValidator _documentValidator = new DocumentValidator();

    /// <summary>
    /// Set by RefreshData to the type with code "MS". Its Id filters status mappings and is passed
    /// to the navigation queries, and its Description feeds DocumentTitle.
    /// </summary>
    private DocumentType _msDocumentType;

    /// <summary>
    /// Mappings for every document type, loaded once. They are searched for the initial status and
    /// to decide whether the current status is final.
    /// </summary>
    private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = new List<DocumentTypeDocumentStatusMapping>();

    private List<EggProductionSystem> _eggProductionSystems = new List<EggProductionSystem>();

    /// <summary>
    /// Pallet type found by its code in RefreshData; its Id is given to each handling unit
    /// PackLines creates.
    /// </summary>
    private HandlingUnitType _palletHandlingUnitType;

    private List<LotType> _lotTypes = new List<LotType>();

    private Terminal? _terminal;

    /// <summary>
    /// Holds the terminal's location or, when that location has a parent, the parent; its Id scopes
    /// the origin location list.
    /// </summary>
    private Location? _terminalBuilding;

    /// <summary>
    /// The terminal's series, used as the default series of a new document.
    /// </summary>
    private Series? _terminalSeries;

    /// <summary>
    /// Kept in a field so the very delegate that was registered can later be passed to
    /// UnregisterHandler.
    /// </summary>
    private readonly Action<EntityUpdatedEvent<Product>> _productUpdatedHandler;

    #endregion

    #region Properties

    /// <summary>
    /// Set by the owning view; used as the owner of the return dialog.
    /// </summary>
    public Window? Window { get; set; }

    /// <summary>
    /// Replacing the document raises change notices for the title, edit mode and CanChangePavilion,
    /// and re-evaluates whether Duplicate and Delete can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditMode), nameof(DocumentTitle), nameof(CanChangePavilion))]
    [NotifyCanExecuteChangedFor(nameof(DuplicateCommand), nameof(DeleteCommand))]
    private DocumentModel documentModel = new DocumentModel();

    /// <summary>
    /// Holds the units loaded for the document's allocations plus the pallets created by PackLines,
    /// which have no Id until saved.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<HandlingUnit> handlingUnits = new ObservableCollection<HandlingUnit>();

    /// <summary>
    /// Statuses offered for selection, filled by RefreshDocumentStatuses; LoadDocumentAsync may
    /// append the document's own status.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DocumentStatus> documentStatuses = new ObservableCollection<DocumentStatus>();

    /// <summary>
    /// Stock locations directly under the terminal building; LoadDocumentAsync may append a stored
    /// document's origin that is not among them.
    /// </summary>
    [ObservableProperty]
    public ObservableCollection<Location> originLocations = new ObservableCollection<Location>();

    /// <summary>
    /// Stock locations sharing the origin's parent, excluding the origin itself; rebuilt whenever
    /// the origin changes.
    /// </summary>
    [ObservableProperty]
    public ObservableCollection<Location> destinationLocations = new ObservableCollection<Location>();

    [ObservableProperty]
    public ObservableCollection<UOM> uoms = new ObservableCollection<UOM>();

    [ObservableProperty]
    public ObservableCollection<Series> series = new ObservableCollection<Series>();

    /// <summary>
    /// Changing the selection re-evaluates whether RemoveLine can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    [NotifyCanExecuteChangedFor(nameof(PackLinesCommand))]
    public DocumentLineModel? selectedLine;

    [ObservableProperty]
    private bool isEditMode;

    /// <summary>
    /// True when the status mapping is final or missing. It is passed to the line detail dialog and
    /// gates Return.
    /// </summary>
    [ObservableProperty]
    private bool isClosed;

    /// <summary>
    /// Recomputed from the status code by RefreshVisibilities after each load, new document or
    /// duplicate.
    /// </summary>
    [ObservableProperty]
    private bool isFinishButtonVisible;

    /// <summary>
    /// True only while no line has a product. LoadProduct and RemoveLine raise its change notice,
    /// because edits inside a line do not.
    /// </summary>
    public bool CanChangePavilion { get { return !DocumentModel.DocumentLines.Any(dl => dl.Product != default); } }

    /// <summary>
    /// A saved document shows the type description followed by its barcode. An unsaved one shows a
    /// fixed word followed by the description.
    /// </summary>
    public string DocumentTitle { get { return (DocumentModel.Id.HasValue ? _msDocumentType?.Description + " " + DocumentModel.Barcode : "Criar " + _msDocumentType?.Description); } }

    /// <summary>
    /// Raised by Cancel and when initialization fails; the owner is expected to close the window.
    /// </summary>
    public event Action RequestClose;

    #endregion

    #region Constructors

    /// <summary>
    /// All services come from the service locator, so the container must be built first. The task
    /// from InitializeAsync is not awaited, so the constructor returns before any data is loaded. A
    /// null documentId opens a blank document.
    /// </summary>
    public DocumentMSDetailVM(Guid? documentId = null)
    {
        _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
        _handlingUnitService = ServiceLocator.GetRequiredService<IHandlingUnitService>();
        _eggProductionSystemService = ServiceLocator.GetRequiredService<IEggProductionSystemService>();
        _handlingUnitTypeService = ServiceLocator.GetRequiredService<IHandlingUnitTypeService>();
        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
        _logger = ServiceLocator.GetRequiredService<ILogger<DocumentMSDetailVM>>();
        _lotTypeService = ServiceLocator.GetRequiredService<ILotTypeService>();
        _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        _productService = ServiceLocator.GetRequiredService<IProductService>();
        _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
        _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
        _uomService = ServiceLocator.GetRequiredService<IUOMService>();

        // The event argument is ignored: any product update reloads the products of every line.
        _productUpdatedHandler = evt =>
        {
            RefreshLines();
        };
        _entityEventStore.RegisterHandler(_productUpdatedHandler);

        InitializeAsync(documentId);
    }

    /// <summary>
    /// Reference data must be in place first, because PrepareNewDocument and LoadDocumentAsync look
    /// up series, locations and statuses in the collections RefreshData fills.
    /// </summary>
    private async Task InitializeAsync(Guid? documentId)
    {
        try
        {
            await RefreshData();
            if (!documentId.HasValue)
            {
                PrepareNewDocument();
                return;
            }
            await LoadDocumentAsync(documentId.Value);
        }
        catch (Exception ex)
        {
            // Any failure while loading is logged and shown, and then the owner is asked to close
            // the window.
            _logger.LogError(ex, nameof(DocumentMSDetailVM) + "." + nameof(InitializeAsync));
            _messageDialogManager.Show(ex.Message, "Erro interno", MessageDialogButton.OK, MessageDialogIcon.Error);
            RequestClose?.Invoke();
        }
    }

    /// <summary>
    /// Must be called when the window goes away; otherwise the handler stays registered and keeps
    /// refreshing this model's lines.
    /// </summary>
    public void UnregisterHandlers()
    {
        _entityEventStore.UnregisterHandler(_productUpdatedHandler);
    }

    /// <summary>
    /// Order matters here. The MS type is needed by RefreshDocumentStatuses, and RefreshTerminal
    /// sets _terminalBuilding, which RefreshOriginLocations reads. Only the last four refreshes are
    /// started together and awaited as a group.
    /// </summary>
    protected async Task RefreshData()
    {
        var documentTypes = await _documentTypeService.GetAllAsync(null, false);
        // First throws when no type has code "MS"; during initialization that ends in
        // InitializeAsync's catch and closes the window.
        _msDocumentType = documentTypes.First(t => t.Code == "MS");

        _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync(null, false);

        var handlingUnitTypes = await _handlingUnitTypeService.GetAllAsync(null, false);
        // Throws in the same way when no handling unit type has the pallet code.
        _palletHandlingUnitType = handlingUnitTypes.First(hut => hut.Code == HandlingUnitType.PalletCode);

        await RefreshDocumentStatuses();

        await RefreshTerminal();

        Task[] tasks =
        [
            RefreshSeries(),
            RefreshUOMs(),
            RefreshDestinationLocations(),
            RefreshOriginLocations(),
        ];

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Keeps mappings of the MS type that came with their status and are flagged CanBeSelected,
    /// ordered by SortOrder. It then replaces the list's contents on the UI thread.
    /// </summary>
    protected async Task RefreshDocumentStatuses()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var includes = new[] { nameof(DocumentStatus) };
            var documentStatuses = (await _documentTypeDocumentStatusMappingService.GetByDocumentTypeIdAsync(_msDocumentType!.Id!.Value, includes))
                                   .OrderBy(dsm => dsm.SortOrder)
                                   .Where(dsm => dsm.DocumentStatus is not null && dsm.CanBeSelected)
                                   .Select(dsm => dsm.DocumentStatus)
                                   .ToList();

            DocumentStatuses.Clear();
            foreach (var documentStatus in documentStatuses)
            {
                DocumentStatuses.Add(documentStatus);
            }
        });
    }

    /// <summary>
    /// Needs the session to carry a terminal id and the terminal to have a series and a location; a
    /// missing one makes .Value throw.
    /// </summary>
    protected async Task RefreshTerminal()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value);

            _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value);

            _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId!.Value);

            // Only one level is climbed. A location B under A yields A, but C under B under A
            // yields B.
            if (_terminalBuilding.ParentId.HasValue)
            {
                _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId.Value);
            }
        });
    }

    /// <summary>
    /// Replaces each line's product with a freshly loaded one found by Id; lines without a product
    /// are skipped.
    /// </summary>
    protected async Task RefreshLines()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            foreach (var documentLine in DocumentModel.DocumentLines)
            {
                if (documentLine.Product is not null)
                    documentLine.Product = await _productService.FindByIdAsync(documentLine.Product.Id!.Value);
            }
        });
    }

    /// <summary>
    /// The selected series is remembered by Id and cleared before the list is emptied. The matching
    /// instance from the new list is then selected, so the selection is an item of the bound list.
    /// It stays null if that series is gone.
    /// </summary>
    protected async Task RefreshSeries()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var series = await _seriesService.GetAllAsync(null, false);

            var selectedSeriesId = DocumentModel.Series?.Id;
            DocumentModel.Series = null;
            Series.Clear();

            foreach (var s in series)
                Series.Add(s);

            if (selectedSeriesId != null)
            {
                DocumentModel.Series = Series.FirstOrDefault(s => s.Id == selectedSeriesId);
            }
        });
    }

    /// <summary>
    /// Replaces the unit list with every unit the service returns.
    /// </summary>
    protected async Task RefreshUOMs()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var uoms = await _uomService.GetAllAsync(null, false);

            Uoms.Clear();
            foreach (var uom in uoms)
                Uoms.Add(uom);
        });
    }

    /// <summary>
    /// Restores the previous origin by Id. Failing that, it falls back to the first listed
    /// location, and it stays null only when the list is empty. Once DocumentModel_PropertyChanged
    /// is attached, each assignment to OriginLocation also rebuilds the destinations.
    /// </summary>
    protected async Task RefreshOriginLocations()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            // Relies on RefreshTerminal having set _terminalBuilding.
            var originLocations = await _locationService.GetAllAsync(new LocationFilter { HasStock = true, ParentId = _terminalBuilding.Id.Value }, null, false);

            Guid? selectedOriginLocationId = null;
            if (DocumentModel.OriginLocation is not null)
                selectedOriginLocationId = DocumentModel.OriginLocation.Id;

            OriginLocations.Clear();
            foreach (var ol in originLocations)
                OriginLocations.Add(ol);

            DocumentModel.OriginLocation = null;
            if (selectedOriginLocationId != null)
            {
                DocumentModel.OriginLocation = OriginLocations.FirstOrDefault(p => p.Id == selectedOriginLocationId);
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
            // Cleared first so that a document without an origin ends up with no destinations.
            DestinationLocations.Clear();

            if (DocumentModel!.OriginLocation is null)
                return;

            // The scope is the origin's parent, or the origin itself when it has no parent. For
            // example, origin X under building B lists B's other stock locations, while X is
            // filtered out.
            var destinationLocations = (await _locationService.GetAllAsync(new LocationFilter { HasStock = true, ParentId = (DocumentModel.OriginLocation.ParentId is not null) ? DocumentModel.OriginLocation.ParentId.Value : DocumentModel.OriginLocation.Id!.Value }, null, false))
                                        .Where(l => l.Id != DocumentModel.OriginLocation.Id)
                                        .ToList();

            Guid? selectedDestinationLocationId = null;
            if (DocumentModel.DestinationLocation is not null)
                selectedDestinationLocationId = DocumentModel.DestinationLocation.Id;

            // The destination is nulled while the list is rebuilt, then restored by Id. It falls
            // back to the first entry when the old one is not in the new list.
            DocumentModel.DestinationLocation = null;
            DestinationLocations.Clear();
            foreach (var l in destinationLocations)
                DestinationLocations.Add(l);

            if (selectedDestinationLocationId != null)
            {
                DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault(p => p.Id == selectedDestinationLocationId);
            }

            if (DocumentModel.DestinationLocation == null && DestinationLocations.Count() > 0)
            {
                DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault();
            }
        });
    }

    /// <summary>
    /// Takes the MS mapping flagged IsInitial and returns the matching instance from
    /// DocumentStatuses, so the selection is an item of the list. It throws if no such mapping
    /// exists or its status is not among the selectable ones.
    /// </summary>
    private DocumentStatus GetInitialDocumentStatus()
    {
        var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _msDocumentType?.Id && m.IsInitial);

        return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
    }

    private void RefreshVisibilities()
    {
        // The finish button is hidden for the codes closed, canceled, quality_control and
        // finished, and shown for any other status, including none.
        IsFinishButtonVisible = DocumentModel.DocumentStatus?.Code != "closed" && DocumentModel.DocumentStatus?.Code != "canceled" && DocumentModel.DocumentStatus?.Code != "quality_control" && DocumentModel.DocumentStatus?.Code != "finished";
    }

    private void PrepareNewDocument()
    {
        // The series defaults to the terminal's series and the origin to the first listed origin.
        DocumentModel = new DocumentModel()
        {
            Date = DateTime.Today,
            DocumentType = _msDocumentType,
            DocumentStatus = GetInitialDocumentStatus(),
            Series = Series.FirstOrDefault(s => s.Id == _terminalSeries.Id),
            OriginLocation = OriginLocations.FirstOrDefault()
        };

        IsEditMode = false;
        IsClosed = false;
        HandlingUnits.Clear();

        // The handler is attached after the initializer, so those first assignments do not trigger
        // it; the destinations are therefore refreshed explicitly below, without awaiting.
        DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
        _ = RefreshDestinationLocations();

        RefreshVisibilities();
    }

    private void DuplicateDocument()
    {
        // The document is rebuilt from its entity with the Id cleared, so the next save creates a
        // new record.
        var document = DocumentModel.GetEntity();
        document.Id = null;
        // Each line's allocations are emptied so pallets and lots are not carried over; lines that
        // are null count as none.
        foreach (var dl in document.DocumentLines ?? new List<DocumentLine>())
        {
            dl.DocumentLineAllocations = new List<DocumentLineAllocation>();
        }

        DocumentModel = new DocumentModel(document);
        DocumentModel.Date = DateTime.Today;
        // The copy is dated today and starts from the initial status whatever the source's status
        // was.
        DocumentModel.DocumentStatus = GetInitialDocumentStatus();

        IsEditMode = false;
        IsClosed = false;

        DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;

        RefreshVisibilities();
    }

    /// <summary>
    /// Loads the document with its lines, products, units and allocations in one query. Each
    /// referenced entity is then swapped for the matching instance in the bound lists, and entities
    /// missing from those lists are appended. Called on first load, after save and cancel, and by
    /// the navigation commands.
    /// </summary>
    public async Task LoadDocumentAsync(Guid documentId)
    {
        IsEditMode = true;

        // Dotted paths name nested navigation properties to load; for example, the last path but
        // one loads the product type of each allocation's product on each line.
        var includes = new string[]
        {
            nameof(Document.DocumentType),
            nameof(Document.DocumentStatus),
            nameof(Document.DestinationLocation),
            nameof(Document.OriginLocation),

            nameof(Document.DocumentLines),
            $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}",
            $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}.{nameof(Product.ProductType)}",
            $"{nameof(Document.DocumentLines)}.{nameof(DocumentLine.Product)}.{nameof(Product.StockTrackingType)}",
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

        Document? document = await _documentService.FindByIdAsync(documentId, includes);

        // A missing document, or one whose lines did not load, stops the load with an exception
        // before any state is replaced.
        if (document == null)
            throw new Exception("Documento não encontrado");

        if (document.DocumentLines == null)
            throw new Exception("Documento sem linhas");

        DocumentModel = new DocumentModel(document);

        // Matched by SeriesId against the loaded series; it becomes null when that series is not
        // listed.
        DocumentModel.Series = Series.FirstOrDefault(s => s.Id == DocumentModel.SeriesId);

        // The loaded locations are kept aside because the lookups below overwrite the model's
        // references.
        var originLocation = DocumentModel.OriginLocation;
        var destinationLocation = DocumentModel.DestinationLocation;

        DocumentModel.OriginLocation = OriginLocations.FirstOrDefault(l => l.Id == DocumentModel.OriginLocationId);
        // An origin outside the terminal building's list is appended, so a document created
        // elsewhere still shows its origin.
        if (DocumentModel.OriginLocation == null && originLocation is not null)
        {
            OriginLocations.Add(originLocation);
            DocumentModel.OriginLocation = originLocation;
        }

        // Destinations depend on the origin set just above, so this refresh must follow it.
        await RefreshDestinationLocations();

        DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault(l => l.Id == DocumentModel.DestinationLocationId);
        // If the stored destination is not in the refreshed list, the lookup gives null and the
        // stored location is appended and selected.
        if (destinationLocation is not null && DocumentModel.DestinationLocation?.Id != destinationLocation?.Id)
        {
            DestinationLocations.Add(destinationLocation);
            DocumentModel.DestinationLocation = destinationLocation;
        }

        // A status that is not selectable for MS is added to the list so it can still be shown;
        // otherwise the list's own instance replaces the loaded one.
        if (DocumentModel.DocumentStatus is not null)
        {
            var documentStatus = DocumentStatuses.FirstOrDefault(ds => ds.Id == DocumentModel.DocumentStatusId);
            if (documentStatus == null)
            {
                DocumentStatuses.Add(DocumentModel.DocumentStatus);
            }
            else
            {
                DocumentModel.DocumentStatus = documentStatus;
            }
        }

        // Collects the destination unit ids of all allocations; an id repeats when several
        // allocations share a unit.
        var handlingUnitIds = document.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations ?? new List<DocumentLineAllocation>())
                                                     .Where(dla => dla.DestinationHandlingUnitId != null)
                                                     .Select(dla => dla.DestinationHandlingUnitId!.Value)
                                                     .ToList();
        var handlingUnits = await _handlingUnitService.GetByIdsAsync(handlingUnitIds);

        HandlingUnits.Clear();
        foreach (var hu in handlingUnits)
        {
            HandlingUnits.Add(hu);
        }

        var finalDocumentStatusMapping = _documentTypeDocumentStatusMappings.FirstOrDefault(m => m.DocumentTypeId == _msDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
        // A status with no MS mapping counts as closed, and so does one whose mapping is final.
        IsClosed = finalDocumentStatusMapping?.IsFinal ?? true;

        // Attached last so the location assignments above do not start extra destination
        // refreshes.
        DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;

        RefreshVisibilities();
    }

    /// <summary>
    /// Being async void, an exception here would reach the synchronization context unhandled, so
    /// refresh failures are logged and shown instead.
    /// </summary>
    private async void DocumentModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentModel.OriginLocation))
        {
            try
            {
                await RefreshDestinationLocations();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(DocumentMSDetailVM) + "." + nameof(RefreshDestinationLocations));
                _messageDialogManager.Show($"Erro ao carregar as localizações de destino: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
            }
        }
    }

    #endregion

    #region Commands

    /// <summary>
    /// Needs a selected line and an origin. Only a blank reference opens the product search, and a
    /// confirmed choice loads that product onto the line. A filled reference does nothing here.
    /// </summary>
    [RelayCommand]
    private async Task ReferenceDoubleClick()
    {
        if (SelectedLine == default)
            return;

        if (DocumentModel.OriginLocation == default)
            return;

        if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
        {
            var productSearchWindow = new ProductSearchWindow();
            var result = productSearchWindow.ShowDialog();

            if (result != true || productSearchWindow.Result == default)
            {
                return;
            }

            await LoadProduct(SelectedLine, productSearchWindow.Result.Id!.Value);
            return;
        }
    }

    /// <summary>
    /// Returns true when the line ends up with a product for its reference. A blank reference opens
    /// the search dialog; a reference not found in the service returns false and leaves the line
    /// unchanged.
    /// </summary>
    public async Task<bool> OnReferenceLostFocus()
    {
        if (SelectedLine == default)
            return false;

        if (DocumentModel.OriginLocation == default)
            return false;

        if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
        {
            var productSearchWindow = new ProductSearchWindow();
            var result = productSearchWindow.ShowDialog();

            if (result != true || productSearchWindow.Result == default)
            {
                return false;
            }

            await LoadProduct(SelectedLine, productSearchWindow.Result.Id!.Value);
            return true;
        }
        else
        {
            // An unchanged reference skips LoadProduct, which would otherwise discard the line's
            // current allocations.
            if (SelectedLine.ProductReference == (SelectedLine.Product?.Reference ?? ""))
            {
                return true;
            }

            var product = await _productService.FindByReferenceAsync(SelectedLine.ProductReference, new[] { nameof(Product.UOM) });

            if (product == default)
            {
                return false;
            }

            await LoadProduct(SelectedLine, product.Id!.Value);
            return true;
        }
    }

    /// <summary>
    /// Loads the product with its production system, unit, type and tracking type, then replaces
    /// the line's allocations. Any earlier split or pallet assignment on that line is lost.
    /// </summary>
    public async Task LoadProduct(DocumentLineModel documentLine, Guid productId)
    {
        var product = await _productService.FindByIdAsync(productId, new string[]
        {
            nameof(Product.EggProductionSystem),
            nameof(Product.UOM),
            nameof(Product.ProductType),
            nameof(Product.StockTrackingType)
        });

        documentLine.Product = product;

        // By default, all quantity is written to a single package
        documentLine.DocumentLineAllocations.Clear();
        // The allocation takes the document's destination at this moment and the line's current
        // quantity, which may still be zero.
        documentLine.DocumentLineAllocations.Add(new DocumentLineAllocationModel()
        {
            DestinationLocation = DocumentModel.DestinationLocation,
            Product = product,
            Quantity = documentLine.Quantity,
            UOM = documentLine.UOM
        });

        // Raised here because setting a line's product does not notify this model.
        OnPropertyChanged(nameof(CanChangePavilion));
    }

    /// <summary>
    /// Appends and selects a new empty line; the result is always true.
    /// </summary>
    public async Task<bool> OnEndOfLine()
    {
        await AddLine();

        return true;
    }

    /// <summary>
    /// Fills the single allocation when it still has no quantity. For example, a product loaded
    /// before typing gives an allocation of 0; entering 12 afterwards sets it to 12. Lines with
    /// zero quantity, several allocations or an already positive allocation are left alone.
    /// </summary>
    [RelayCommand]
    private void QuantityLostFocus()
    {
        if (SelectedLine == default)
            return;

        if (SelectedLine.Quantity == 0 || SelectedLine.DocumentLineAllocations.Count() != 1)
            return;

        var documentLineAllocation = SelectedLine.DocumentLineAllocations[0];
        if (documentLineAllocation.Quantity > 0)
            return;

        documentLineAllocation.Quantity = SelectedLine.Quantity;
    }

    [RelayCommand]
    public void LineDetails(DocumentLineModel? selectedLineModel)
    {
        if (selectedLineModel == default)
            return;

        // The dialog edits a clone, so cancelling leaves the line untouched.
        var selectedLine = selectedLineModel.GetEntity().GetClone();
        var existingHandlingUnits = HandlingUnits.ToList();

        // The document must have a series and an origin before this dialog opens, as both are
        // dereferenced with the null-forgiving operator.
        var confirmDialog = new DocumentLineDetailDialog(_msDocumentType!.OperationType, IsClosed, DocumentModel.Series!, selectedLine, existingHandlingUnits, null, DocumentModel.OriginLocation!.EggProducerCode, DocumentModel.OriginLocation, true);
        var result = confirmDialog.ShowDialog();

        if (result != true || confirmDialog.Result == default)
            return;

        // The index is looked up after the dialog closes, and nothing is replaced if the line is
        // no longer in the document.
        var index = DocumentModel.DocumentLines.IndexOf(selectedLineModel);
        if (index < 0)
            return;

        // Units in the list handed to the dialog that HandlingUnits lacks are added afterwards.
        foreach (var handlingUnit in existingHandlingUnits)
        {
            if (!HandlingUnits.Contains(handlingUnit))
                HandlingUnits.Add(handlingUnit);
        }

        var documentLine = new DocumentLineModel(confirmDialog.Result);
        // The line quantity is recomputed from the allocations; for example, allocations of 10 and
        // 5 give 15.
        documentLine.Quantity = documentLine.DocumentLineAllocations.Sum(dla => dla.Quantity);

        DocumentModel.DocumentLines.RemoveAt(index);
        DocumentModel.DocumentLines.Insert(index, documentLine);
    }

    [RelayCommand]
    public async Task AddLine()
    {
        var documentLine = new DocumentLineModel();

        // The new line has no product, so Save drops it unless its type is Informative or Service.
        DocumentModel.DocumentLines.Add(documentLine);
        SelectedLine = documentLine;

        await Task.CompletedTask;
    }

    [RelayCommand]
    public void PackLines()
    {
        // Collects every allocation across all lines that is not yet on a handling unit; all of
        // them go onto one new pallet.
        var documentLineAllocations = DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations)
                                                                 .Where(dla => dla.DestinationHandlingUnit == null)
                                                                 .ToList();
        if (documentLineAllocations.Count() == 0)
        {
            _messageDialogManager.Show("Não existem items para paletizar", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return;
        }

        // Only unsaved units are counted. With unsaved counters 1 and 2 the next is 3, so the
        // identifier becomes PAL0003; with none the counter is 1.
        var counter = (HandlingUnits.Where(hu => hu.Id == null).Select(hu => (int?)hu.Counter).Max() ?? 0) + 1;

        var handlingUnit = new HandlingUnit
        {
            HandlingUnitTypeId = _palletHandlingUnitType.Id,
            Counter = counter,
            HandlingUnitIdentifier = "PAL" + counter.ToString("D4")
        };

        HandlingUnits.Add(handlingUnit);

        foreach (var documentLineAllocation in documentLineAllocations)
        {
            documentLineAllocation.DestinationHandlingUnit = handlingUnit;
        }
    }

    public bool CanPackLines()
    {
        // Applies the same test PackLines uses before warning that nothing is left to pack.
        return DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations)
                                          .Where(dla => dla.DestinationHandlingUnit == null)
                                          .Any();
    }


    /// <summary>
    /// Runs only while a line is selected; the check is re-evaluated when SelectedLine changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    public void RemoveLine()
    {
        if (SelectedLine == default)
            return;

        DocumentModel.DocumentLines.Remove(SelectedLine);

        OnPropertyChanged(nameof(CanChangePavilion));
    }

    private bool CanRemoveLine()
    {
        return SelectedLine != null;
    }

    [RelayCommand]
    public async Task GridDoubleClick(DocumentLine? selectedLine)
    {
        await Task.CompletedTask;
    }

    [RelayCommand]
    public void Cancel()
    {
        RequestClose?.Invoke();
    }

    /// <summary>
    /// On failure it shows the validator's reason and returns false.
    /// </summary>
    protected bool Validate(Document document)
    {
        var validationResult = _documentValidator.Validate(document);

        if (!validationResult.IsValid)
        {
            _messageDialogManager.Show(validationResult.Reason!, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task<bool> Save()
    {
        if (!CanSave())
            return false;

        // Set Origin and Destination
        foreach (var documentLine in DocumentModel.DocumentLines)
        {
            // Header locations overwrite every allocation's own, including the destination
            // LoadProduct copied earlier.
            foreach (var documentLineAllocation in documentLine.DocumentLineAllocations)
            {
                documentLineAllocation.OriginLocation = DocumentModel.OriginLocation;
                documentLineAllocation.DestinationLocation = DocumentModel.DestinationLocation;
            }
        }

        // The entity is taken after the locations are stamped so it carries them. Lines that are
        // neither Informative nor Service and have no product, such as blank rows from AddLine,
        // are then dropped before validation.
        var document = DocumentModel.GetEntity();
        // Clear invalid lines
        document.DocumentLines = document.DocumentLines.Where(dl => 
                                                                    dl.DocumentLineType == DocumentLineType.Informative ||
                                                                    dl.DocumentLineType == DocumentLineType.Service ||
                                                                    dl.Product != null)
                                                        .ToList();

        if (!Validate(document))
            return false;

        // Check if the document is closed
        if (document.DocumentStatus.Code == "finished")
        {
            // With status finished, a line whose ordered quantity exceeds its allocated total asks
            // for confirmation; for example, ordered 20 with allocations of 12 and 5. Cancelling
            // aborts the save.
            if (document.DocumentLines.Any(dl => dl.OrderedQuantity > (dl.DocumentLineAllocations ?? new List<DocumentLineAllocation>()).Sum(dla => dla.Quantity)))
            {
                var result = _messageDialogManager.Show("Existem linha não satisfeitas\n Tem a certeza que quer fechar o documento?", "Confirmação", MessageDialogButton.OKCancel, MessageDialogIcon.Confirmation);

                if (result == MessageDialogResult.Cancel)
                    return false;
            }
        }

        // Chosen before saving, while a new document still has no Id.
        var successMessage = document.Id == default ? "Registo Criado!" : "Registo Atualizado!";
        try
        {
            document = await _documentService.SaveDocumentAsync(document);

            // Reloading replaces DocumentModel with the stored document and turns edit mode on.
            await LoadDocumentAsync(document.Id!.Value);

            _messageDialogManager.Show(successMessage, "Successo", MessageDialogButton.OK, MessageDialogIcon.Information);
            return true;
        }
        catch (Exception ex)
        {
            // The message lists the exception and each inner exception, one per line, outermost
            // first.
            var messageBuilder = new StringBuilder();

            while (ex != null)
            {
                messageBuilder.AppendLine(ex.Message);
                ex = ex.InnerException!;
            }

            _messageDialogManager.Show("Erro: " + messageBuilder?.ToString(), "Erro", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }
    }

    protected bool CanSave()
    {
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

    /// <summary>
    /// Only a saved document can be duplicated.
    /// </summary>
    protected bool CanDuplicate() => DocumentModel.Id.HasValue;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task Delete()
    {
        if (!DocumentModel.Id.HasValue)
            return;

        var result = _messageDialogManager.Show("Tem a certeza que quer cancelar este documento?", "Confirmação", MessageDialogButton.YesNo, MessageDialogIcon.Confirmation);
        if (result != MessageDialogResult.Yes)
            return;

        try
        {
            await _documentService.SetDocumentStatusAsync(DocumentModel.Id.Value, "canceled");
            await LoadDocumentAsync(DocumentModel.Id.Value);
        }
        catch (Exception ex)
        {
            _messageDialogManager.Show("Erro ao cancelar documento: " + ex.Message, "Cancelar Documento", MessageDialogButton.OK, MessageDialogIcon.Warning);
        }
    }

    /// <summary>
    /// Enabled only for a saved document that is not already canceled.
    /// </summary>
    protected bool CanDelete()
    {
        if (!DocumentModel.Id.HasValue)
            return false;

        if (DocumentModel.DocumentStatus?.Code == "canceled")
            return false;

        return true;
    }

    [RelayCommand]
    private async Task First()
    {
        if (_msDocumentType is null || DocumentModel.Series is null)
            return;

        var document = await _documentService.GetFirstAsync(_msDocumentType.Id!.Value, DocumentModel.Series.Id!.Value);
        if (document is not null && document.Id != DocumentModel.Id)
            await LoadDocumentAsync(document.Id!.Value);
    }

    [RelayCommand]
    private async Task Next()
    {
        if (DocumentModel.Id is null)
            return;

        if (_msDocumentType is null || DocumentModel.Series is null)
            return;

        var document = await _documentService.GetNextAsync(_msDocumentType.Id!.Value, DocumentModel.Series.Id!.Value, DocumentModel.Id.Value);
        if (document is not null && document.Id != DocumentModel.Id)
            await LoadDocumentAsync(document.Id!.Value);
    }

    [RelayCommand]
    private async Task Previous()
    {
        if (DocumentModel.Id is null)
            return;

        if (_msDocumentType is null || DocumentModel.Series is null)
            return;

        var document = await _documentService.GetPreviousAsync(_msDocumentType.Id!.Value, DocumentModel.Series.Id!.Value, DocumentModel.Id.Value);
        if (document is not null && document.Id != DocumentModel.Id)
            await LoadDocumentAsync(document.Id!.Value);
    }

    [RelayCommand]
    private async Task Last()
    {
        if (_msDocumentType is null || DocumentModel.Series is null)
            return;

        var document = await _documentService.GetLastAsync(_msDocumentType.Id!.Value, DocumentModel.Series.Id!.Value);
        if (document is not null && document.Id != DocumentModel.Id)
            await LoadDocumentAsync(document.Id!.Value);
    }

    [RelayCommand]
    private async Task Return()
    {
        if (_msDocumentType is null || DocumentModel.Series is null)
            return;

        if (!IsClosed)
            return;

        Window? returnWindow = new DocumentRMReturnDialog(DocumentModel.GetEntity());
        returnWindow.Owner = Window;
        returnWindow.ShowDialog();

        await Task.CompletedTask;
    }

    #endregion
}
