/*
 * Drives a WPF detail screen that creates, edits, duplicates, cancels and browses documents of the
 * type whose code is "RM". The constructor resolves services through ServiceLocator and subscribes
 * to product update events. It then starts InitializeAsync without awaiting it, which loads lookup
 * data before preparing a blank document or loading an existing one. DocumentModel holds the
 * document being edited, and replacing it rewires the change notifications that enable Save and
 * AttachDocument. Lines can be typed, picked through product search, or imported from documents
 * chosen in DocumentRFSearchWindow, which are tracked in SourceDocuments; allocations without a
 * handling unit can be grouped onto a new pallet. Save turns the model into an entity, drops blank
 * lines, validates it, saves it through the document service and reloads it.
 */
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
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using Shared.Util;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;

namespace Backoffice.UI.ViewModels;

public partial class DocumentRMDetailVM : ObservableObject
{
    private readonly IEntityEventStore _entityEventStore;
    private readonly SessionManager _sessionManager;
    private readonly IDocumentService _documentService;
    private readonly IDocumentStatusService _documentStatusService;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService;
    private readonly IHandlingUnitService _handlingUnitService;
    private readonly IHandlingUnitTypeService _handlingUnitTypeService;
    private readonly ILocationService _locationService;
    private readonly ILogger<DocumentRMDetailVM> _logger;
    private readonly IMessageDialogManager _messageDialogManager;
    private readonly IProductService _productService;
    private readonly ISeriesService _seriesService;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;
    private readonly IUIThreadHelper _uiThreadHelper;
    private readonly IUOMService _uomService;
    /// <summary>
    /// The delegate is kept in a field so that UnregisterHandlers can pass the same instance that
    /// was registered; a new lambda would be a different delegate.
    /// </summary>
    private readonly Action<EntityUpdatedEvent<Product>> _productUpdatedHandler;

    /// <summary>
    /// Set by RefreshData to the document type with code "RM". It supplies the title text, the
    /// status mappings, the operation type for the line dialog and the type id for navigation.
    /// </summary>
    private DocumentType _rmDocumentType;
    /// <summary>
    /// The pallet handling unit type that PackLines assigns to each new pallet.
    /// </summary>
    private HandlingUnitType _palletHandlingUnitType;
    private Terminal _terminal;
    /// <summary>
    /// The series of the current terminal, used to preselect the series of a new document.
    /// </summary>
    private Series _terminalSeries;
    /// <summary>
    /// Raised when initialization fails and by Cancel; the subscriber decides how to close.
    /// </summary>
    public event Action RequestClose;
    /// <summary>
    /// Used as the Owner of the return dialog opened by Return.
    /// </summary>
    public Window Window { get; set; }

    /// <summary>
    /// A saved document shows the type description followed by its barcode, and a new one shows
    /// "Criar" followed by the description. The attribute on documentModel only raises a change
    /// notification when the DocumentModel instance is replaced.
    /// </summary>
    public string DocumentTitle
    {
        get
        {
            if (DocumentModel.Id.HasValue)
            {
                return _rmDocumentType?.Description + " " + DocumentModel.Barcode;
            }
            return "Criar " + _rmDocumentType?.Description;
        }
    }

    public bool IsEditMode => DocumentModel.Id.HasValue;

    /// <summary>
    /// True unless the status code is closed, canceled or confirmed. A null status also gives true,
    /// because null differs from each of those codes.
    /// </summary>
    public bool ShowConfirmButton
    {
        get
        {
            return DocumentModel.DocumentStatus?.Code != "closed" &&
                DocumentModel.DocumentStatus?.Code != "canceled" &&
                DocumentModel.DocumentStatus?.Code != "confirmed";
        }
    }

    /// <summary>
    /// Each change of the selection re-evaluates whether RemoveLine and PackLines can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    [NotifyCanExecuteChangedFor(nameof(PackLinesCommand))]
    public DocumentLineModel selectedLine;

    [ObservableProperty] private bool isClosed;
    [ObservableProperty] public string confirmButtonBackground;
    [ObservableProperty] public bool isProductPackagingColumnVisible;

    private DocumentValidator _documentValidator = new DocumentValidator();
    /// <summary>
    /// Holds the mappings of all document types. Lookups filter them by the RM type id to find the
    /// initial status, or to decide whether the current status is final.
    /// </summary>
    private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = new List<DocumentTypeDocumentStatusMapping>();

    /// <summary>
    /// Replacing the model re-evaluates Duplicate, Delete and AttachDocument and refreshes
    /// IsEditMode and DocumentTitle. OnDocumentModelChanged handles Save and the event wiring.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(AttachDocumentCommand))]
    [NotifyPropertyChangedFor(nameof(IsEditMode))]
    [NotifyPropertyChangedFor(nameof(DocumentTitle))]
    private DocumentModel documentModel = new DocumentModel();

    /// <summary>
    /// Holds the handling units referenced by the loaded allocations, plus pallets created by
    /// PackLines or added in the line dialog. Units that have not been saved yet have a null Id.
    /// </summary>
    [ObservableProperty] private ObservableCollection<HandlingUnit> handlingUnits = new();
    [ObservableProperty] private ObservableCollection<DocumentStatus> documentStatuses = new();
    [ObservableProperty] public ObservableCollection<Location> locations = new();
    [ObservableProperty] public ObservableCollection<UOM> uoms = new();
    [ObservableProperty] public ObservableCollection<Series> series = new();

    [ObservableProperty] 
    private string sourceDocumentString = string.Empty;

    [ObservableProperty] 
    private string confirmButtonColor = string.Empty;

    [ObservableProperty] 
    private bool isFinishButtonVisible;

    [ObservableProperty] 
    private bool isReturnButtonVisible;

    /// <summary>
    /// Holds the documents whose lines were imported. Any change to it rewrites
    /// SourceDocumentString through SourceDocuments_CollectionChanged.
    /// </summary>
    private ObservableCollection<Document> SourceDocuments = new ObservableCollection<Document>();

    /// <summary>
    /// Construction returns before any data is loaded, because the Task from InitializeAsync is not
    /// awaited. Failures are handled inside InitializeAsync, which shows the error and raises
    /// RequestClose.
    /// </summary>
    public DocumentRMDetailVM(Guid? documentId = null)
    {
        _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
        _handlingUnitService = ServiceLocator.GetRequiredService<IHandlingUnitService>();
        _handlingUnitTypeService = ServiceLocator.GetRequiredService<IHandlingUnitTypeService>();
        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
        _logger = ServiceLocator.GetRequiredService<ILogger<DocumentRMDetailVM>>();
        _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        _productService = ServiceLocator.GetRequiredService<IProductService>();
        _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
        _uomService = ServiceLocator.GetRequiredService<IUOMService>();
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
        SourceDocuments.CollectionChanged += SourceDocuments_CollectionChanged;

        // An update to any product triggers RefreshLines, which fetches the product of every line
        // again. The returned Task is not awaited.
        _productUpdatedHandler = (EntityUpdatedEvent<Product> evt) =>
        {
            RefreshLines();
        };
        _entityEventStore.RegisterHandler<EntityUpdatedEvent<Product>>(_productUpdatedHandler);


        InitializeAsync(documentId);
    }

    /// <summary>
    /// The registered delegate captures this instance, so the owner must call this to stop it from
    /// receiving product events.
    /// </summary>
    public void UnregisterHandlers()
    {
        _entityEventStore.UnregisterHandler(_productUpdatedHandler);
    }

    /// <summary>
    /// Joins the barcodes of all source documents, for example two documents with barcodes A and B
    /// give "A, B". An empty collection gives an empty string.
    /// </summary>
    private void SourceDocuments_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        SourceDocumentString = string.Join(", ", SourceDocuments.Select(d => d.Barcode));
    }

    /// <summary>
    /// The lookups must load first, because PrepareNewDocument needs the statuses and the terminal
    /// series, and LoadDocumentAsync matches series, locations and statuses against the loaded
    /// lists. Any exception is logged and shown, and then RequestClose is raised.
    /// </summary>
    private async Task InitializeAsync(Guid? documentId)
    {
        try
        {
            await RefreshData();

            if (documentId == null)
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
            _logger.LogError(ex, "DocumentRMDetailVM.InitializeAsync");
            _messageDialogManager.Show(ex.Message, "Erro interno", MessageDialogButton.OK, MessageDialogIcon.None);
            RequestClose?.Invoke();
        }
    }

    /// <summary>
    /// Each First call throws if the "RM" type or the pallet type is missing, which ends
    /// initialization in its catch. Statuses are refreshed after _rmDocumentType is set because
    /// they are filtered by its Id. Locations, series and UOMs are then loaded concurrently.
    /// </summary>
    protected async Task RefreshData()
    {
        var documentTypes = await _documentTypeService.GetAllAsync();
        _rmDocumentType = documentTypes.First(t => t.Code == "RM");

        _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync();

        var handlingUnitTypes = await _handlingUnitTypeService.GetAllAsync();
        _palletHandlingUnitType = handlingUnitTypes.First(hut => hut.Code == HandlingUnitType.PalletCode);

        await RefreshDocumentStatuses();
        await RefreshTerminal();
        await Task.WhenAll(RefreshLocations(), RefreshSeries(), RefreshUOMs());
    }

    /// <summary>
    /// Takes the RM mappings with their status included, orders them by SortOrder, and keeps only
    /// those that have a loaded status and allow CanBeSelected. The bound collection is rebuilt on
    /// the UI thread.
    /// </summary>
    protected async Task RefreshDocumentStatuses()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var includes = new string[] 
            { 
                "DocumentStatus"           
            };
            var sourceList = (await _documentTypeDocumentStatusMappingService.GetByDocumentTypeIdAsync(_rmDocumentType.Id!.Value, includes))
                                .OrderBy(dsm => dsm.SortOrder)
                                .Where(dsm => dsm.DocumentStatus != null && dsm.CanBeSelected)
                                .Select(dsm => dsm.DocumentStatus)
                                .ToList();

            DocumentStatuses.Clear();
            foreach (var item in sourceList)
            {
                DocumentStatuses.Add(item);
            }
        });
    }

    protected async Task RefreshTerminal()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        { 
            // The terminal comes from the session's TerminalId, and its series from SeriesId.
            // Either .Value throws when the id is missing, which fails initialization.
            _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId.Value);

            _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId.Value);
        });
    }

    /// <summary>
    /// Replaces the Product of each line that has one with the instance the service returns for the
    /// same Id. Lines without a product are skipped.
    /// </summary>
    protected async Task RefreshLines()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            foreach (var documentLine in DocumentModel.DocumentLines)
            {
                if (documentLine.Product != null)
                {
                    documentLine.Product = await _productService.FindByIdAsync(documentLine.Product.Id!.Value);
                }
            }

        });
    }

    /// <summary>
    /// Remembers the selected series id and clears the selection before rebuilding the list. It
    /// then reselects the matching object from the new list, so the model refers to an item held in
    /// Series; an id no longer present leaves the selection null.
    /// </summary>
    protected async Task RefreshSeries()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var series = await _seriesService.GetAllAsync();
            var selectedSeriesId = DocumentModel.Series?.Id;
            DocumentModel.Series = null;
            Series.Clear();
            foreach (Series s in series)
            {
                Series.Add(s);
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
            var uoms = await _uomService.GetAllAsync();
            Uoms.Clear();
            foreach (var uom in uoms)
            {
                Uoms.Add(uom);
            }
        });

    }

    /// <summary>
    /// Only locations that have stock are offered, because of the HasStock filter. The selection is
    /// kept with the same capture, clear and reselect steps used in RefreshSeries.
    /// </summary>
    protected async Task RefreshLocations()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var selectedLocationId = DocumentModel.DestinationLocation?.Id;
            DocumentModel.DestinationLocation = null;
            var filter = new LocationFilter() { HasStock = true };
            var locations = await _locationService.GetAllAsync(filter);
            Locations.Clear();
            foreach (Location location in locations)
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
    /// Finds the RM mapping flagged IsInitial and returns the matching object from
    /// DocumentStatuses. Either First throws when there is no initial mapping, or when its status
    /// was filtered out because it cannot be selected.
    /// </summary>
    private DocumentStatus GetInitialDocumentStatus()
    {
        var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m =>
            m.DocumentTypeId == _rmDocumentType?.Id &&
            m.IsInitial
        );
        return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
    }

    /// <summary>
    /// Finish is visible unless the status is closed, canceled, quality_control or finished, so a
    /// null status shows it. Return is visible only for a finished RM document. For example,
    /// "confirmed" shows Finish and hides Return.
    /// </summary>
    private void RefreshVisibilities()
    {
        IsFinishButtonVisible = DocumentModel.DocumentStatus?.Code != "closed" &&
            DocumentModel.DocumentStatus?.Code != "canceled" &&
            DocumentModel.DocumentStatus?.Code != "quality_control" &&
            DocumentModel.DocumentStatus?.Code != "finished";

        IsReturnButtonVisible = DocumentModel.DocumentStatus?.Code == "finished" && DocumentModel.DocumentType?.Code == "RM";
    }
    /// <summary>
    /// The packaging column is shown when at least one line's product type code is "packagedegg".
    /// </summary>
    private void RefreshProductPackagingColumnVisibility()
    {
        IsProductPackagingColumnVisible = DocumentModel.DocumentLines.Any(dl => dl.Product?.ProductType?.Code == "packagedegg");
    }
    /// <summary>
    /// A new document gets today's date, the RM type, the initial status, and the terminal's series
    /// when that series is in the list.
    /// </summary>
    private void PrepareNewDocument()
    {
        var newDocumentModel = new DocumentModel
        {
            Date = DateTime.Today,
            DocumentType = _rmDocumentType,
            DocumentStatus = GetInitialDocumentStatus(),
            Series = Series.FirstOrDefault(s => s.Id == _terminalSeries?.Id),
        };
        // IsChanged is cleared both before and after the swap, so the fresh model starts
        // unmodified and Save stays disabled.
        newDocumentModel.IsChanged = false;
        DocumentModel = newDocumentModel;
        DocumentModel.IsChanged = false;
        IsClosed = false;
        // These lists belong to the previous document, so they are emptied for the new one.
        SourceDocuments.Clear(); HandlingUnits.Clear();

        RefreshVisibilities();
    }

    /// <summary>
    /// Takes the entity of the current model and clears its Id so that saving inserts a new
    /// document. It empties every line's allocations, then resets the date to today and the status
    /// to the initial one.
    /// </summary>
    private void DuplicateDocument()
    {
        var oldDocument = DocumentModel.GetEntity();

        oldDocument.Id = null;
        foreach (var documentLine in oldDocument.DocumentLines ?? new List<DocumentLine>())
        {
            documentLine.DocumentLineAllocations = new List<DocumentLineAllocation>();
        }

        var newDocumentModel = new DocumentModel(oldDocument);
        newDocumentModel.Date = DateTime.Today;
        newDocumentModel.DocumentStatus = GetInitialDocumentStatus();
        newDocumentModel.IsChanged = false;
        DocumentModel = newDocumentModel;
        DocumentModel.IsChanged = false;
        IsClosed = false;
        RefreshProductPackagingColumnVisibility();
        RefreshVisibilities();
    }

    /// <summary>
    /// Throws when the document is missing or has no lines. The exception reaches the caller;
    /// InitializeAsync catches it, and so does the catch in Save.
    /// </summary>
    public async Task LoadDocumentAsync(Guid documentId)
    {
        var document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentRMIncludes);
        if (document == null)
        {
            throw new Exception("Documento não encontrado");
        }
        if (document.DocumentLines == null)
        {
            throw new Exception("Documento sem linhas");
        }

        var newDocumentModel = new DocumentModel(document);
        // The series and destination location are replaced by the objects in the lookup lists that
        // have the same id. A location without stock is not in Locations, so it ends up null.
        newDocumentModel.Series = Series.FirstOrDefault(s => s.Id == newDocumentModel.SeriesId);
        newDocumentModel.DestinationLocation = Locations.FirstOrDefault(l => l.Id == newDocumentModel.DestinationLocationId);

        // A status that was filtered out because it cannot be selected is appended to
        // DocumentStatuses so it can still be shown. Otherwise the model uses the list's own
        // instance.
        if (newDocumentModel.DocumentStatus != null)
        {
            var status = DocumentStatuses.FirstOrDefault(ds => ds.Id == newDocumentModel.DocumentStatusId);
            if (status == null)
            {
                DocumentStatuses.Add(newDocumentModel.DocumentStatus);
            }
            else
            {
                newDocumentModel.DocumentStatus = status;
            }
        }

        // Collects the destination handling unit ids from the allocations of every line and loads
        // those units into HandlingUnits.
        var handlingUnitIds = document.DocumentLines
                                    .SelectMany(dl => dl.DocumentLineAllocations ?? new List<DocumentLineAllocation>())
                                    .Where(dla => dla.DestinationHandlingUnitId != null)
                                    .Select(dla => dla.DestinationHandlingUnitId!.Value)
                                    .ToList();

        var handlingUnits = await _handlingUnitService.GetByIdsAsync(handlingUnitIds);
        HandlingUnits.Clear();
        foreach (var handlingUnit in handlingUnits)
        {
            HandlingUnits.Add(handlingUnit);
        }

        // The distinct origin document ids of the lines rebuild SourceDocuments. Each Add updates
        // SourceDocumentString.
        var sourceDocumentsIds = document.DocumentLines
                                .Where(dl => dl.OriginDocumentId != null)
                                .Select(dl => dl.OriginDocumentId!.Value)
                                .Distinct()
                                .ToList();
        var filter = new DocumentFilter() { Ids = sourceDocumentsIds };
        var sourceDocuments = await _documentService.GetAllAsync(filter: filter);
        SourceDocuments.Clear();
        foreach (var sourceDocument in sourceDocuments)
        {
            SourceDocuments.Add(sourceDocument);
        }

        newDocumentModel.IsChanged = false;
        DocumentModel = newDocumentModel;
        DocumentModel.IsChanged = false;
        // The document counts as closed when the RM mapping of its status is final. When no
        // mapping matches, it also counts as closed, because of the "?? true".
        var documentStatusMapping = _documentTypeDocumentStatusMappings.FirstOrDefault(m =>
                                        m.DocumentTypeId == _rmDocumentType?.Id &&
                                        m.DocumentStatusId == DocumentModel.DocumentStatusId);
        IsClosed = documentStatusMapping?.IsFinal ?? true;
        RefreshProductPackagingColumnVisibility();
        RefreshVisibilities();
    }

    /// <summary>
    /// Runs whenever DocumentModel is replaced. The old model is unsubscribed and disposed, so no
    /// code should keep using the previous instance after a swap.
    /// </summary>
    partial void OnDocumentModelChanged(DocumentModel oldValue, DocumentModel newValue)
    {
        SaveCommand.NotifyCanExecuteChanged();
        if (oldValue != null)
        {
            oldValue.PropertyChanged -= DocumentModel_PropertyChanged;
            oldValue?.Dispose();
        }
        if (newValue != null)
        {
            newValue.PropertyChanged += DocumentModel_PropertyChanged;
        }
    }

    /// <summary>
    /// Only two properties matter here: IsChanged toggles whether Save can run, and Supplier
    /// toggles AttachDocument, which needs a supplier.
    /// </summary>
    void DocumentModel_PropertyChanged(object? sender, PropertyChangedEventArgs? e)
    {
        switch (e?.PropertyName)
        {
            case nameof(DocumentModel.IsChanged):
                SaveCommand.NotifyCanExecuteChanged();
                break;
            case nameof(DocumentModel.Supplier):
                AttachDocumentCommand.NotifyCanExecuteChanged();
                break;
        }
    }
    /// <summary>
    /// Opens product search only when the selected line's reference is blank. A filled reference
    /// does nothing here.
    /// </summary>
    [RelayCommand]
    private async Task ReferenceDoubleClick()
    {
        if (SelectedLine == null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
        {
            var win = new ProductSearchWindow();
            bool? dlgResult = win.ShowDialog();
            if (dlgResult == null || dlgResult == false || win.Result == null)
            {
                return;
            }
            await LoadProduct(SelectedLine, win.Result.Id!.Value);
        }
    }
    
    /// <summary>
    /// Returns true when the line keeps or receives a product. It returns false when no line is
    /// selected, the search dialog is cancelled, or the typed reference matches no product. A
    /// reference equal to the current product's reference returns true without reloading.
    /// </summary>
    public async Task<bool> OnReferenceLostFocus()
    {
        if (SelectedLine == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
        {
            var win = new ProductSearchWindow();
            bool? dlgResult = win.ShowDialog();
            if (dlgResult == null || dlgResult == false || win.Result == null)
            {
                return false;
            }
            

            await LoadProduct(SelectedLine, win.Result.Id!.Value);
            return true;
        }
        else
        {
            if (SelectedLine.ProductReference == (SelectedLine.Product?.Reference ?? ""))
            {
                return true;
            }

            var product = await _productService.FindByReferenceAsync(SelectedLine.ProductReference);
            if (product == null)
            {
                return false;
            }

            await LoadProduct(SelectedLine, product.Id!.Value);
            return true;
        }
    }

    /// <summary>
    /// Loads the product with the related data the grid and line dialog use, and sets the line's
    /// quantity to the quantity argument, which is 0 by default. The packaging column is then
    /// re-evaluated.
    /// </summary>
    protected async Task LoadProduct(DocumentLineModel documentLine, Guid productId, decimal quantity = 0, string vendorLot = "")
    {
        var includes = new string[]
        {
                        "EggProductionSystem",
                        "ProductType",
                        "ProductPackagings",
                        "StockTrackingType",
                        "UOM",
        };

        var product = await _productService.FindByIdAsync(productId, includes);
        documentLine.Product = product;
        documentLine.Quantity = quantity;
        RefreshProductPackagingColumnVisibility();
    }
    
    /// <summary>
    /// Always appends a blank line and reports true.
    /// </summary>
    public async Task<bool> OnEndOfLine()
    {
        await AddLine();
        return true;
    }

    /// <summary>
    /// Clearing the supplier disables AttachDocument through DocumentModel_PropertyChanged.
    /// </summary>
    [RelayCommand()]
    protected void SupplierClear()
    {
        DocumentModel.Supplier = null;
    }

    /// <summary>
    /// Returns null when the dialog is closed without confirming or without a result.
    /// </summary>
    protected Supplier? ShowSupplierSearchWindow()
    {
        var win = new Views.SupplierSearchWindow(null, null, true);
        bool? dlgResult = win.ShowDialog();
        if (dlgResult == null || dlgResult == false || win.Result == null)
        {
            return null;
        }
        return win.Result;
    }

    [RelayCommand()]
    protected void SupplierSearch()
    {
        var supplier = ShowSupplierSearchWindow();
        if (supplier == null)
        {
            return;
        }
        DocumentModel.Supplier = supplier;
    }

    /// <summary>
    /// Builds a map from each origin document id to the origin line ids already imported from it,
    /// and passes the map to the search window along with the series and supplier.
    /// </summary>
    [RelayCommand(CanExecute = "CanAttachDocument")]
    public async Task AttachDocument()
    {
        // dictionary of OriginDocument id and OriginDocumentLine id[]
        Dictionary<Guid, List<Guid>> excludedLineIds = new();
        foreach(var line in DocumentModel.DocumentLines)
        {
            if (line.OriginDocumentId != null && line.OriginDocumentLineId != null)
            {
                if (!excludedLineIds.ContainsKey(line.OriginDocumentId.Value))
                {
                    excludedLineIds.Add(line.OriginDocumentId.Value, new List<Guid>());
                }
                excludedLineIds[line.OriginDocumentId.Value].Add(line.OriginDocumentLineId.Value);
            }
        }

        var win = new Views.DocumentRFSearchWindow(DocumentModel.Series!.Id!.Value, DocumentModel.Supplier!.Id!.Value, excludedLineIds);
        var dlgResult = win.ShowDialog();
        if (dlgResult == null || dlgResult == false)
        {
            return;
        }
        var document = win.Result;
        if (document == null || document.DocumentLines == null)
        {
            return;
        }

        // Remembers the ids of the lines picked in the dialog, reloads the document with products,
        // UOMs and allocations, and keeps only the picked lines.
        var documentLineIds = document.DocumentLines.Select(dl => dl.Id).ToList();
        var includes = new string[]
        {
            "DocumentLines.Product",
            "DocumentLines.Product.ProductType",
            "DocumentLines.Product.StockTrackingType",
            "DocumentLines.UOM",
            "DocumentLines.DocumentLineAllocations",
            "DocumentLines.DocumentLineAllocations.Lot",
            "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
            "DocumentLines.DocumentLineAllocations.UOM"
        };

        document = await _documentService.FindByIdAsync(document.Id!.Value, includes);
        if (document == null || document.DocumentLines == null)
        {
            return;
        }
        var documentLines = document.DocumentLines.Where(dl => documentLineIds.Contains(dl.Id));


        // Each origin document gets an Entry header line. Without one, a header reading "Referente
        // ao documento" plus the barcode is appended and the lines go at the end. Otherwise the
        // lines go after the last line already from that document. For example, with [Entry A, A1,
        // A2, X] new lines from A are inserted at index 3, before X.
        var startLine = DocumentModel.DocumentLines.FirstOrDefault(l => l.OriginDocumentId == document.Id && l.DocumentLineType == DocumentLineType.Entry);

        int insertIndex = DocumentModel.DocumentLines.Count;
        if (startLine == null)
        {
            DocumentModel.DocumentLines.Add(new DocumentLineModel()
            {
                DocumentLineType = DocumentLineType.Entry,
                Description = $"Referente ao documento {document.Barcode}",
                OriginDocument = document
            });
            insertIndex = DocumentModel.DocumentLines.Count;
        }
        else
        {
            var lastPreRequisitionLine = DocumentModel.DocumentLines.LastOrDefault(l => l.OriginDocumentId == document.Id);
            if (lastPreRequisitionLine != null)
            {
                insertIndex = DocumentModel.DocumentLines.IndexOf(lastPreRequisitionLine) + 1;
            }
        }

        foreach (var documentLine in documentLines)
        {
            // Lines already imported, matched by OriginDocumentLineId, are skipped. The others
            // take the source quantity as OrderedQuantity, start with quantity 0, record their
            // origin, and lose their Id so they are saved as new lines.
            if (DocumentModel.DocumentLines.FirstOrDefault(l => l.OriginDocumentLineId == documentLine.Id) == null)
            {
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
        }
        // Selects the last line of the document, which is not an imported one when the lines were
        // inserted in the middle.
        SelectedLine = DocumentModel.DocumentLines.LastOrDefault();
        // Each source document is listed once, matched by Id.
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
    /// The dialog works on a clone of the line entity and on a copied list of handling units.
    /// Cancelling therefore leaves the model's lines unchanged, and units the dialog adds are kept
    /// only on confirmation.
    /// </summary>
    [RelayCommand()]
    public void LineDetails(DocumentLineModel? selectedLineModel)
    {
        if (selectedLineModel == null)
        {
            return;
        }

        var documentLine = selectedLineModel.GetEntity().GetClone();
        var handlingUnitsClone = new List<HandlingUnit>(HandlingUnits);

        var win = new Views.DocumentLineDetailDialog(_rmDocumentType.OperationType, IsClosed, DocumentModel.Series, documentLine, handlingUnitsClone);

        bool? dlgResult = win.ShowDialog();
        if (dlgResult == null || dlgResult == false || win.Result == null)
        {
            return;
        }

        // The line's position is looked up after the dialog closes. If the line is no longer in
        // the document, the result is discarded.
        var index = DocumentModel.DocumentLines.IndexOf(selectedLineModel);
        if (index < 0)
        {
            return;
        }

        foreach (var handlingUnit in handlingUnitsClone)
        {
            if (!HandlingUnits.Contains(handlingUnit))
            {
                HandlingUnits.Add(handlingUnit);
            }
        }

        // The edited line replaces the original at the same position. Its quantity is the sum of
        // its allocations, for example allocations of 10 and 5 give 15.
        var newDocumentLine = new DocumentLineModel(win.Result);
        newDocumentLine.Quantity = newDocumentLine.DocumentLineAllocations.Sum(dla => dla.Quantity);
        DocumentModel.DocumentLines.RemoveAt(index);
        DocumentModel.DocumentLines.Insert(index, newDocumentLine);
    }

    /// <summary>
    /// Appends an empty line and selects it, so the grid can start editing it.
    /// </summary>
    [RelayCommand()]
    public async Task AddLine()
    {
        var documentLine = new DocumentLineModel();

        DocumentModel.DocumentLines.Add(documentLine);

        SelectedLine = documentLine;

        await Task.CompletedTask;
    }


    /// <summary>
    /// Collects every allocation without a destination handling unit and shows an error when there
    /// is none.
    /// </summary>
    [RelayCommand()]
    public void PackLines()
    {
        var dlas = DocumentModel.DocumentLines
            .SelectMany(dl => dl.DocumentLineAllocations)
            .Where(dla => dla.DestinationHandlingUnit == null).ToList();
        if (dlas.Count() == 0)
        {
            _messageDialogManager.Show("Não existem items para paletizar", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
            return;
        }

        // Only unsaved units (null Id) count toward the counter. On an empty sequence, Max over
        // int? gives null, so the counter starts at 1. With unsaved PAL0001 and PAL0002 the new
        // pallet gets counter 3 and "PAL0003", zero-padded to four digits.
        int counter = (HandlingUnits.Where(hu => hu.Id == null).Max(hu => hu?.Counter) ?? 0) + 1;
        HandlingUnit handlingUnit = new()
        {
            HandlingUnitTypeId = _palletHandlingUnitType.Id,
            Counter = counter,
            HandlingUnitIdentifier = $"PAL{counter:D4}",
        };
        HandlingUnits.Add(handlingUnit);

        // All the collected allocations go onto the one new pallet.
        foreach (var dla in dlas)
        {
            dla.DestinationHandlingUnit = handlingUnit;
        }
    }

    /// <summary>
    /// True when at least one allocation still has no destination handling unit.
    /// </summary>
    private bool CanPackLines()
    {
        if (!DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations)
            .Where(dla => dla.DestinationHandlingUnit == null)
            .Any())
        {
            return false;
        }
        return true;
    }


    /// <summary>
    /// Removes the selected line. When the line came from an origin document, removing the Entry
    /// header removes all lines from that document together with its source document. Removing an
    /// imported line that leaves only the header removes the header and the source document as
    /// well.
    /// </summary>
    [RelayCommand(CanExecute = "CanRemoveLine")]
    public void RemoveLine()
    {
        if (SelectedLine == null)
        {
            return;
        }

        int index = DocumentModel.DocumentLines.IndexOf(SelectedLine);

        var lineType = SelectedLine.DocumentLineType;
        var originDocumentId = SelectedLine.OriginDocumentId;

        DocumentModel.DocumentLines.Remove(SelectedLine);

        if (DocumentModel.DocumentLines.Count == 0)
        {
            return;
        }

        if (originDocumentId != null)
        {
            if (lineType == DocumentLineType.Entry)
            {
                // Remove all document lines related to the original document
                foreach (var line in DocumentModel.DocumentLines.Where(l => l.OriginDocumentId == originDocumentId).ToList())
                {
                    DocumentModel.DocumentLines.Remove(line);
                }
                //remove sourceDocument from list
                var sourceDocument = SourceDocuments.FirstOrDefault(d => d.Id == originDocumentId);
                if (sourceDocument != null)
                {
                    SourceDocuments.Remove(sourceDocument);
                }
            } 
            else 
            {
                //if only the entry line from the original document is left
                if (DocumentModel.DocumentLines.FirstOrDefault(l => l.OriginDocumentId == originDocumentId && l.DocumentLineType == DocumentLineType.Entry) != null) 
                {
                    if (!DocumentModel.DocumentLines.Any(l => l.OriginDocumentId == originDocumentId && l.DocumentLineType != DocumentLineType.Entry)) 
                    {
                        // Remove all document lines related to the original document
                        foreach (var line in DocumentModel.DocumentLines.Where(l => l.OriginDocumentId == originDocumentId).ToList())
                        {
                            DocumentModel.DocumentLines.Remove(line);
                        }

                        var sourceDocumentToRemove = SourceDocuments.FirstOrDefault(d => d.Id == originDocumentId);
                        if (sourceDocumentToRemove != null)
                        {
                            SourceDocuments.Remove(sourceDocumentToRemove);
                        }
                    }
                }
            }
        }

        if (DocumentModel.DocumentLines.Count == 0)
        {
            return;
        }

        // Selection stays at the same index, or moves to the last line when the removed line was
        // at the end; with 5 lines, removing index 4 selects min(4, 3) = 3.
        var newIndex = int.Min(index, DocumentModel.DocumentLines.Count-1);

        SelectedLine = DocumentModel.DocumentLines[newIndex];
        
    }

    private bool CanRemoveLine()
    {
        return SelectedLine != null;
    }

    [RelayCommand()]
    public async Task GridDoubleClick(DocumentLine selectedLine)
    {
        await Task.CompletedTask;
    }

    [RelayCommand()]
    public void Cancel()
    {
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Shows the validator's reason and returns false when the document is invalid.
    /// </summary>
    protected bool Validate(Document document)
    {

        var result = _documentValidator.Validate(document);
        if (!result.IsValid)
        {
            _messageDialogManager.Show(result.Reason!, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
            return false;
        }

        return true;
    }


    /// <summary>
    /// The guard repeats CanSave because SaveAndFinish calls Save directly, not through the
    /// command.
    /// </summary>
    [RelayCommand(CanExecute = "CanSave")]
    public async Task<bool> Save()
    {
        if (!CanSave()) {
            return false;
        }
        
        // Every allocation takes the document's destination location before the entity is built.
        foreach (var dl in DocumentModel.DocumentLines) {
            foreach (var dla in dl.DocumentLineAllocations) {
                dla.DestinationLocation = DocumentModel.DestinationLocation;
            }
        }

        var document = DocumentModel.GetEntity();
        // Keeps Exit and Entry lines and any line with a product, so blank lines added by AddLine
        // are not saved.
        document.DocumentLines = document.DocumentLines.Where(dl => (dl.DocumentLineType == DocumentLineType.Exit || 
                                                                     dl.DocumentLineType == DocumentLineType.Entry ||
                                                                    dl.Product != null)).ToList();
                

        if (!Validate(document) )
        {
            return false;
        }


        // Finishing with unsatisfied lines asks for confirmation; for example, a line with 20
        // ordered and allocations of 12 triggers the prompt. A line with no allocations counts as
        // 0 allocated.
        if (document.DocumentStatus.Code == "finished" &&
            document.DocumentLines.Any(dl => dl.OrderedQuantity > (dl.DocumentLineAllocations??new List<DocumentLineAllocation>()).Sum(dla => dla.Quantity)))
        {
            MessageDialogResult dlgResult = _messageDialogManager.Show("Existem linha não satisfeitas\n Tem a certeza que quer fechar o documento?", "Confirmação", MessageDialogButton.OKCancel, MessageDialogIcon.Question);
            if (dlgResult == MessageDialogResult.Cancel)
            {
                return false;
            }
        }

        // The message is chosen before saving, because the saved document returned afterwards
        // always has an Id.
        var message = document.Id == null? "Registo Criado!": "Registo Atualizado!";
        try
        {

            document = await _documentService.SaveDocumentAsync(document);

            //reload document to make sure all lines and changes are properly reflected
            await LoadDocumentAsync(document.Id!.Value);            
            _toastManager.Show(message, "Successo", "WindowArea");
            return true;
        }
        catch (Exception ex)
        {
            // Collects the message of each exception in the inner-exception chain, one per line.
            var sb = new StringBuilder();
            while(ex != null)
            {
                sb.AppendLine(ex.Message);
                ex = ex.InnerException!;
            }
            _messageDialogManager.Show("Erro: " + sb.ToString(), "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
            return false;
        }
    }
    protected bool CanSave()
    {
        return DocumentModel.IsChanged;
    }

    [RelayCommand()]
    public async Task SaveAndQualityControl()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Sets the status to the selectable "finished" status and saves. The previous status is
    /// restored when Save fails, is cancelled or is refused. First throws if "finished" is not in
    /// DocumentStatuses.
    /// </summary>
    [RelayCommand()]
    public async Task SaveAndFinish()
    {
        var newStatus = DocumentStatuses.First(ds => ds.Code == "finished");
        var oldStatus = DocumentModel.DocumentStatus;

        DocumentModel.DocumentStatus = newStatus;
        if (!await Save())
        {
            DocumentModel.DocumentStatus = oldStatus;
        }
    }

    /// <summary>
    /// Replaces the current model with a blank one; OnDocumentModelChanged disposes the old model.
    /// </summary>
    [RelayCommand()]
    private void New()
    {
        PrepareNewDocument();
    }

    [RelayCommand(CanExecute = "CanDuplicate")]
    private void Duplicate()
    {
        DuplicateDocument();
    }

    /// <summary>
    /// After a Yes answer this sets the document's status to "canceled" through the service and
    /// reloads it; the record is kept. Errors are shown in a dialog.
    /// </summary>
    [RelayCommand(CanExecute = "CanDelete")]
    private async Task Delete()
    {
        if (this.DocumentModel.Id == null)
        {
            return;
        }

        MessageDialogResult dlgResult = _messageDialogManager.Show("Tem a certeza que quer cancelar este documento?", "Confirmação", MessageDialogButton.YesNo, MessageDialogIcon.Question);
        if (dlgResult != MessageDialogResult.Yes)
        {
            return;
        }

        try
        {
            await _documentService.SetDocumentStatusAsync(this.DocumentModel.Id.Value, "canceled");

            //reload document to make sure all lines and changes are properly reflected
            await LoadDocumentAsync(this.DocumentModel.Id.Value);
        }
        catch (Exception ex)
        {
            _messageDialogManager.Show($"Erro ao cancelar documento: {ex.Message}", "Cancelar Documento", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    protected bool CanDuplicate() => DocumentModel.Id.HasValue;

    /// <summary>
    /// Only a saved document that is not already canceled can be canceled.
    /// </summary>
    protected bool CanDelete()
    {
        if (this.DocumentModel.Id == null)
        {
            return false;
        }

        if (this.DocumentModel.DocumentStatus?.Code == "canceled")
        {
            return false;
        }

        return true;
    }


    /// <summary>
    /// Navigation is scoped to the RM type and the current series. It does nothing when the target
    /// is the document already shown.
    /// </summary>
    [RelayCommand()]
    private async Task First()
    {
        if (_rmDocumentType == null || DocumentModel.Series == null)
        {
            return;
        }

        var first = await _documentService.GetFirstAsync(_rmDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value);
        if (first == null || first.Id == DocumentModel.Id)
        {
            return;
        }
        await LoadDocumentAsync(first.Id!.Value);
    }

    /// <summary>
    /// Next and Previous need a saved document as their reference point, so a new document does
    /// nothing.
    /// </summary>
    [RelayCommand()]
    private async Task Next()
    {
        if (DocumentModel.Id == null)
        {
            return;
        }

        if (_rmDocumentType == null || DocumentModel.Series == null)
        {
            return;
        }

        var next = await _documentService.GetNextAsync(_rmDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value, DocumentModel.Id!.Value);
        if (next == null || next.Id == DocumentModel.Id)
        {
            return;
        }
        await LoadDocumentAsync(next.Id!.Value);
    }

    [RelayCommand()]
    private async Task Previous()
    {
        if (DocumentModel.Id == null)
        {
            return;
        }

        if (_rmDocumentType == null || DocumentModel.Series == null)
        {
            return;
        }

        var prev = await _documentService.GetPreviousAsync(_rmDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value, DocumentModel.Id!.Value);
        if (prev == null || prev.Id == DocumentModel.Id)
        {
            return;
        }
        await LoadDocumentAsync(prev.Id!.Value);
    }

    [RelayCommand()]
    private async Task Last()
    {
        if (_rmDocumentType == null || DocumentModel.Series == null)
        {
            return;
        }

        var last = await _documentService.GetLastAsync(_rmDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value);
        if (last == null || last.Id == DocumentModel.Id)
        {
            return;
        }
        await LoadDocumentAsync(last.Id!.Value);
    }

    /// <summary>
    /// Opens the return dialog modally for a closed document, owned by Window. The dialog's result
    /// is not read.
    /// </summary>
    [RelayCommand()]
    private async Task Return()
    {
        if (_rmDocumentType == null || DocumentModel.Series == null)
        {
            return;
        }
        if (!IsClosed)
        {
            return;
        }
        Window dialog = new Views.DocumentRMReturnDialog(this.DocumentModel.GetEntity());
        dialog.Owner = Window;
        dialog.ShowDialog();
        await Task.CompletedTask;
    }
}
