/*
 * Drives the detail window for one document of the type whose code is "RF". On construction it
 * resolves its services, loads reference data (the RF type, status mappings, product types,
 * statuses, the session terminal and its series, all series and units of measure), then builds a
 * blank document or loads an existing one by id. DocumentModel is the shared state: new,
 * duplicate, load and save all replace it, and the change hook moves event subscriptions to the
 * new instance. After each replacement, the RF status mapping for the model's status sets IsClosed
 * and AllowEdit, and the button-visibility properties are raised again by hand.
 */
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Backoffice.UI.Views;
using Shared.Client.Wpf.BackofficeWindows;
using System.Text;
using Shared.Util;
using Window = System.Windows.Window;

namespace Backoffice.UI.ViewModels;

public partial class DocumentRFDetailVM : ObservableValidator
{
    /// <summary>
    /// Raised by Cancel and when initialization throws, so the owner of the window can close it.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Saved documents show the type description and barcode, unsaved ones the creation text; it is
    /// re-raised only when the DocumentModel instance is replaced, not when fields inside it
    /// change.
    /// </summary>
    public string DocumentTitle
    {
        get
        {
            if (DocumentModel.Id.HasValue)
            {
                return $"{_rfDocumentType?.Description} {DocumentModel.Barcode}";
            }
            return $"Criar {_rfDocumentType?.Description}";
        }
    }

    public bool IsEditMode => DocumentModel.Id.HasValue;

    /// <summary>
    /// Needs no saved Id, so a new document whose initial status is open or draft already shows the
    /// confirm button; it uses the same codes as CanSaveAndConfirm.
    /// </summary>
    public bool IsConfirmButtonVisible => DocumentModel.DocumentStatus?.Code == "open" || DocumentModel.DocumentStatus?.Code == "draft";

    /// <summary>
    /// Unlike the confirm button, this one also requires a saved document, and additionally allows
    /// the confirmed status.
    /// </summary>
    public bool IsCancelDocumentButtonVisible => DocumentModel.Id.HasValue &&
        (DocumentModel.DocumentStatus?.Code == "open" || DocumentModel.DocumentStatus?.Code == "draft" || DocumentModel.DocumentStatus?.Code == "confirmed");

    private readonly IEntityEventStore _entityEventStore;
    private readonly SessionManager _sessionManager;
    private readonly IDocumentService _documentService;
    private readonly IDocumentStatusService _documentStatusService;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService;
    private readonly IMessageDialogManager _messageDialogManager;
    private readonly IProductService _productService;
    private readonly IProductTypeService _productTypeService;
    private readonly IUOMService _uomService;
    private readonly ISeriesService _seriesService;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;
    private readonly IUIThreadHelper _uiThreadHelper;
    /// <summary>
    /// One validator per view model, used by Validate before every save.
    /// </summary>
    private readonly DocumentValidator _documentValidator = new DocumentValidator();
    /// <summary>
    /// Holds the mappings of every document type; each lookup below filters by the RF type id.
    /// </summary>
    private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = [];
    /// <summary>
    /// Every loaded product type becomes a filter id for the supplier search.
    /// </summary>
    private List<ProductType> _productTypes = [];

    /// <summary>
    /// Set by RefreshData and dereferenced with ! afterwards, so the RF type must exist before any
    /// other step runs.
    /// </summary>
    private DocumentType? _rfDocumentType;
    private Terminal? _terminal;
    /// <summary>
    /// Used only to preselect the series of a new document.
    /// </summary>
    private Series? _terminalSeries;

    /// <summary>
    /// Replacing the instance re-evaluates the listed commands and raises IsEditMode and
    /// DocumentTitle; edits inside the model reach commands only through
    /// DocumentModel_PropertyChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DuplicateCommand), nameof(DeleteCommand), nameof(SaveCommand), nameof(SaveAndConfirmCommand),
        nameof(CancelDocumentCommand), nameof(AddLineCommand))]
    [NotifyPropertyChangedFor(nameof(IsEditMode), nameof(DocumentTitle))]
    private DocumentModel documentModel = new DocumentModel();
    
    [ObservableProperty]
    private ObservableCollection<DocumentStatus> documentStatuses = [];

    /// <summary>
    /// Setting the selection refreshes RemoveLine's CanExecute, which needs a selected line.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    public DocumentLineModel? selectedLine;

    [ObservableProperty]
    public List<Location> locations = [];

    /// <summary>
    /// Both flags are copied from the status mapping's IsFinal and AllowEdit each time the model is
    /// replaced.
    /// </summary>
    [ObservableProperty]
    private bool isClosed;

    [ObservableProperty]
    private bool allowEdit;

    [ObservableProperty]
    public ObservableCollection<UOM> uoms = [];

    [ObservableProperty]
    public ObservableCollection<Series> series = [];

    /// <summary>
    /// InitializeAsync is started but not awaited, so the constructor returns while DocumentModel
    /// is still an empty model; errors are handled inside InitializeAsync.
    /// </summary>
    public DocumentRFDetailVM(Guid? documentId = null)
    {
        _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
        _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        _productService = ServiceLocator.GetRequiredService<IProductService>();
        _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
        _uomService = ServiceLocator.GetRequiredService<IUOMService>();
        _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
        
        InitializeAsync(documentId);
    }

    /// <summary>
    /// RefreshData must finish first, because PrepareNewDocument and LoadDocumentAsync read the RF
    /// type, the mappings, DocumentStatuses and Series; any exception from either path shows a
    /// dialog and raises RequestClose.
    /// </summary>
    protected async Task InitializeAsync(Guid? documentId)
    {
        try
        {
            await RefreshData();

            if (documentId.HasValue == false)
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
            _messageDialogManager.Show(ex.Message, "Erro interno", MessageDialogButton.OK, MessageDialogIcon.None);
            RequestClose?.Invoke();
        }
    }

    protected async Task RefreshData()
    {
        var documentTypes = await _documentTypeService.GetAllAsync();
        // First throws when no type has code "RF", which ends initialization through the catch.
        _rfDocumentType = documentTypes.First(t => t.Code == "RF");

        _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync();
        _productTypes = await _productTypeService.GetAllAsync();

        // Runs after the RF type is set because it queries mappings by that type's Id.
        await RefreshDocumentStatuses();
        await RefreshTerminal();

        // Series and units of measure are independent, so they load concurrently; each refills its
        // bound collection on the UI thread.
        await Task.WhenAll(RefreshSeries(), RefreshUOMs());
    }

    protected async Task RefreshDocumentStatuses()
    {
        // Asks for the DocumentStatus navigation so each mapping arrives with its status; mappings
        // lacking one are dropped, and the rest keep SortOrder.
        var includes = new[]
        {
            nameof(DocumentStatus)
        };
        var documentTypeDocumentStatusMappings =
            await _documentTypeDocumentStatusMappingService.GetByDocumentTypeIdAsync(_rfDocumentType!.Id!.Value, includes);
        var documentStatuses = documentTypeDocumentStatusMappings
            .OrderBy(dsm => dsm.SortOrder)
            .Where(dsm => dsm.DocumentStatus != null)
            .Select(dsm => dsm.DocumentStatus!)
            .ToList();

        // The collection is bound to the view, so clearing and refilling are done on the UI
        // thread.
        _uiThreadHelper.RunOnUIThread(() =>
        {
            DocumentStatuses.Clear();
            foreach (var ds in documentStatuses)
            {
                DocumentStatuses.Add(ds);
            }
        });
    }

    protected async Task RefreshTerminal()
    {
        // Requires the session to carry a TerminalId and the terminal to have a SeriesId; either
        // missing throws here.
        _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value);

        _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value);
    }

    protected async Task RefreshUOMs()
    {
        var uoms = await _uomService.GetAllAsync();
        _uiThreadHelper.RunOnUIThread(() =>
        {
            Uoms.Clear();
            foreach (var uom in uoms)
            {
                Uoms.Add(uom);
            }
        });
    }

    protected async Task RefreshSeries()
    {
        var series = await _seriesService.GetAllAsync();
        _uiThreadHelper.RunOnUIThread(() =>
        {
            Series.Clear();
            foreach (var serie in series)
            {
                Series.Add(serie);
            }
        });
    }

    // Obtem o estado inicial para um Documento novo
    private DocumentStatus GetInitialDocumentStatus()
    {
        // The mapping flagged IsInitial gives the status id, and the status object is taken from
        // DocumentStatuses so the model holds the same instance as the bound list; First throws if
        // either lookup finds nothing.
        var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _rfDocumentType?.Id && m.IsInitial);
        return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
    }

    private void PrepareNewDocument()
    {
        // The series is matched by id inside the loaded Series list so the selection matches a
        // list item; it is null if the terminal's series is not there.
        var documentModel = new DocumentModel
        {
            Date = DateTime.Today,
            DocumentType = _rfDocumentType,
            DocumentStatus = GetInitialDocumentStatus(),
            Series = Series.FirstOrDefault(s => s.Id == _terminalSeries!.Id)
        };
        // Reset after the initializers so the new document starts unchanged and CanSave keeps Save
        // disabled.
        documentModel.IsChanged = false;
        DocumentModel = documentModel;


        // First throws if the initial status has no RF mapping, whereas LoadDocumentAsync falls
        // back to closed and read-only.
        var documentTypeDocumentStatusMapping =
            _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _rfDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
        IsClosed = documentTypeDocumentStatusMapping.IsFinal;
        AllowEdit = documentTypeDocumentStatusMapping.AllowEdit;

        // These computed properties are not covered by NotifyPropertyChangedFor, so they are
        // raised here.
        OnPropertyChanged(nameof(IsConfirmButtonVisible));
        OnPropertyChanged(nameof(IsCancelDocumentButtonVisible));
    }
    
    private void DuplicateDocument()
    {
        // Clonar Document. Reset ao Id. Reset Status para inicial e Date para hoje. IsChanged = false
        var document = DocumentModel.GetEntity(); 
        // A null Id makes Save treat the copy as new, choosing the created message and passing no
        // Id to SaveDocumentAsync.
        document.Id = null;
        
        foreach (var line in document.DocumentLines ?? [])
        {
            // Each copied line starts with an empty allocation list, so no allocations of the
            // source lines are carried over.
            line.DocumentLineAllocations = new List<DocumentLineAllocation>();
        }
        
        var documentModel = new DocumentModel(document);
        documentModel.Date = DateTime.Today;
        documentModel.DocumentStatus = GetInitialDocumentStatus();
        // Reset after changing date and status so Save stays disabled until the user edits the
        // copy.
        documentModel.IsChanged = false;
        DocumentModel = documentModel;
        
        IsClosed = false;

        var documentTypeDocumentStatusMapping =
            _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _rfDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
        IsClosed = documentTypeDocumentStatusMapping.IsFinal;
        AllowEdit = documentTypeDocumentStatusMapping.AllowEdit;

        OnPropertyChanged(nameof(IsConfirmButtonVisible));
        OnPropertyChanged(nameof(IsCancelDocumentButtonVisible));
    }

    public async Task LoadDocumentAsync(Guid documentId)
    {
        // Throws when the document is missing or arrives without lines; InitializeAsync, Save and
        // Delete catch this, while First, Next, Previous and Last do not.
        var document = await _documentService.FindByIdAsync(documentId, Shared.Util.DocumentUtil.DocumentRFIncludes);
        if (document == null) throw new Exception("Documento não encontrado");
        if (document.DocumentLines == null) throw new Exception("Documento sem linhas");

        var documentModel = new DocumentModel(document);
        if (documentModel.DocumentStatus != null)
        {
            // Uses the list's status instance when one matches by id; a status outside the RF
            // mappings is appended so the bound list can still show it.
            var ds = DocumentStatuses.FirstOrDefault(ds => ds.Id == documentModel.DocumentStatusId);
            if (ds == null)
                DocumentStatuses.Add(documentModel.DocumentStatus);
            else
                documentModel.DocumentStatus = ds;
        }

        // Reset after swapping the status object so the freshly loaded document counts as
        // unchanged.
        documentModel.IsChanged = false;

        DocumentModel = documentModel;

        var documentTypeDocumentStatusMapping =
            _documentTypeDocumentStatusMappings.FirstOrDefault(m => m.DocumentTypeId == _rfDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
        // A status with no RF mapping leaves the document closed and not editable.
        IsClosed = documentTypeDocumentStatusMapping?.IsFinal ?? true;
        AllowEdit = documentTypeDocumentStatusMapping?.AllowEdit ?? false;

        OnPropertyChanged(nameof(IsConfirmButtonVisible));
        OnPropertyChanged(nameof(IsCancelDocumentButtonVisible));
    }

    /// <summary>
    /// Called after DocumentModel is replaced: the old model is unsubscribed and disposed so its
    /// events no longer reach this view model, and the new one is wired up.
    /// </summary>
    partial void OnDocumentModelChanged(DocumentModel? oldValue, DocumentModel newValue)
    {
        if (oldValue != null)
        {
            oldValue.PropertyChanged -= DocumentModel_PropertyChanged;
            oldValue.DocumentLinePropertyChanged -= DocumentModel_DocumentLinePropertyChanged;
            oldValue.Dispose();
        }

        if (newValue != null)
        {
            newValue.PropertyChanged += DocumentModel_PropertyChanged;
            newValue.DocumentLinePropertyChanged += DocumentModel_DocumentLinePropertyChanged;
        }
    }
    
    /// <summary>
    /// Only two model properties matter here: IsChanged gates Save and Supplier gates AddLine; the
    /// other commands are re-evaluated only when the whole model is replaced.
    /// </summary>
    private void DocumentModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DocumentModel.IsChanged):
                SaveCommand.NotifyCanExecuteChanged();
                break;
            case nameof(DocumentModel.Supplier):
                AddLineCommand.NotifyCanExecuteChanged();
                break;
        }
    }
    
    /// <summary>
    /// The sender is the line that changed; when its product changes, the unit of measure is set to
    /// follow it.
    /// </summary>
    private void DocumentModel_DocumentLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var documentLine = sender as DocumentLineModel;
        if (documentLine == null) return;

        if (e.PropertyName == nameof(DocumentLineModel.Product))
        {
            if (documentLine.Product == null)
            {
                // Clearing the product also clears the unit and the packaging, so a line never
                // keeps a unit from a removed product.
                documentLine.UOM = null;
                documentLine.ProductPackaging = null;
                return;
            }

            // Needs ProductType to be loaded, which LoadProduct includes; products of type
            // "packagedegg" get the base unit instead of their own.
            if (documentLine.Product.ProductType.Code == "packagedegg")
            {
                // Looks the base unit up in the bound Uoms list so the line holds that instance;
                // null if it was not loaded.
                documentLine.UOM = Uoms.FirstOrDefault(uom => uom.Id == Shared.Data.Entities.UOM.BaseUnitId);
            }
            else
            {
                documentLine.UOM = documentLine.Product.UOM;
            }
        }
    }
    
    [RelayCommand]
    protected void SupplierSearch()
    {
        // SupplierProductTypes are included because SearchProduct later reads them to limit the
        // product search.
        var includes = new[]
        {
            nameof(Supplier.SupplierProductTypes)
        };

        var supplierFilter = new SupplierFilter
        {
            Active = true,
            ProductTypeIds = _productTypes.Select(pt => pt.Id!.Value).ToList()
        };
        var view = new SupplierSearchWindow(supplierFilter, includes, false);
        // A null dialog result or no selection leaves the supplier as it was.
        if (view.ShowDialog() == null || view.Result == null) return;
        DocumentModel.Supplier = view.Result;
    }

    [RelayCommand]
    protected void SupplierClear()
    {
        DocumentModel.Supplier = null;
    }

    [RelayCommand]
    private async Task ReferenceDoubleClick()
    {
        // Products can only be chosen once a supplier is set and a line is selected, and the
        // search opens only when the line's reference is blank.
        if (DocumentModel.Supplier == null) return;
        if (SelectedLine == null) return;

        if (String.IsNullOrWhiteSpace(SelectedLine.ProductReference))
        {
            var product = SearchProduct();
            if (product == null) return;
            
            await LoadProduct(SelectedLine, product.Id!.Value);
        }
    }

    /// <summary>
    /// Returns true when the line ends up with a product for its reference: one chosen from the
    /// search, one found by reference, or the current product when the text already matches. It
    /// returns false with no supplier, no line, a cancelled search or an unknown reference.
    /// </summary>
    public async Task<bool> OnReferenceLostFocus()
    {
        if (DocumentModel.Supplier == null) return false;
        if (SelectedLine == null) return false;

        if (String.IsNullOrWhiteSpace(SelectedLine.ProductReference))
        {
            var product = SearchProduct();
            if (product == null) return false;

            await LoadProduct(SelectedLine, product.Id!.Value);
            return true;
        }
        
        // Blank references were handled above, so this only skips the lookup when the text equals
        // the current product's reference, e.g. "A1" typed over a line already holding product
        // "A1".
        if (SelectedLine.ProductReference == (SelectedLine.Product?.Reference ?? "")) return true;

        var p = await _productService.FindByReferenceAsync(SelectedLine.ProductReference);
        if (p == null) return false;
        // The product is fetched again by id so it comes with the UOM and ProductType that the
        // line handler needs.
        await LoadProduct(SelectedLine, p.Id!.Value);

        return true;
    }

    protected Product? SearchProduct()
    {
        if (DocumentModel.Supplier == null) return null;
        // Limits the search to the supplier's product types and excludes every product already on
        // a line, so the search cannot pick the same product twice.
        var supplierProductTypeIds = DocumentModel.Supplier.SupplierProductTypes.Where(spt => spt.ProductTypeId.HasValue).Select(spt => spt.ProductTypeId!.Value)
            .ToList();
        var productIds = DocumentModel.DocumentLines.Where(dl => dl.Product != null).Select(dl => dl.Product!.Id!.Value).Distinct().ToList();
        var productSearchWindow = new Shared.Client.Wpf.BackofficeWindows.ProductSearchWindow(new ProductFilter { ExcludedIds = productIds, ProductTypeIds = supplierProductTypeIds });
        // Anything but an accepted dialog with a result counts as cancelled and yields null.
        if (productSearchWindow.ShowDialog() != true || productSearchWindow.Result == null) return null;
        return productSearchWindow.Result;
    }

    protected async Task LoadProduct(DocumentLineModel documentLine, Guid productId)
    {
        var includes = new string[]
        {
            nameof(Product.UOM),
            nameof(Product.ProductType)
        };
        var product = await _productService.FindByIdAsync(productId, includes);
        // Assigning Product raises the line's property change, which sets the unit in
        // DocumentModel_DocumentLinePropertyChanged.
        documentLine.Product = product;
    }

    /// <summary>
    /// Always adds a line and reports true, without checking CanAddLine.
    /// </summary>
    public bool OnEndOfLine()
    {
        AddLine();
        return true;
    }
    
    [RelayCommand(CanExecute = nameof(CanAddLine))]
    public void AddLine()
    {
        var newDocumentLine = new DocumentLineModel();
        DocumentModel.DocumentLines.Add(newDocumentLine);
        // The new line becomes the selection so the next input goes to it.
        SelectedLine = newDocumentLine;
    }
    

    private bool CanAddLine()
    {
        return DocumentModel.Supplier != null;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    public async Task RemoveLine()
    {
        if (SelectedLine == null) return;

        // The index is taken before removal so the selection moves to the line that slides into
        // that slot, or to the new last line; with three lines and index 2 removed, Math.Min(2, 1)
        // selects index 1.
        var selectedIndex = DocumentModel.DocumentLines.IndexOf(SelectedLine);
        DocumentModel.DocumentLines.Remove(SelectedLine);

        if (DocumentModel.DocumentLines.Count == 0)
        {
            return;
        }

        var newIndex = Math.Min(selectedIndex, DocumentModel.DocumentLines.Count - 1);
        SelectedLine = DocumentModel.DocumentLines[newIndex];

        await Task.CompletedTask;
    }

    private bool CanRemoveLine()
    {
        return SelectedLine != null;
    }

    [RelayCommand]
    public void GridDoubleClick(DocumentLine? selectedLine)
    {
    }

    [RelayCommand]
    public void Cancel()
    {
        RequestClose?.Invoke();
    }

    /* Save Commands */
    protected bool Validate(Document document)
    {
        // Shows the validator's reason in a dialog and returns false, which stops Save before
        // calling the service.
        var validationResult = _documentValidator.Validate(document);
        if (!validationResult.IsValid)
        {
            _messageDialogManager.Show(validationResult.Reason!, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
            return false;
        }

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save(DocumentStatus? newDocumentStatus = null)
    {
        // Works on a clone so dropping lines and changing the status do not touch the bound model;
        // lines without a product, such as a blank one from AddLine, are not saved.
        var document = CloneFactory.GetClone(DocumentModel.GetEntity());
        document.DocumentLines = document.DocumentLines!.Where(dl => dl.Product != null).ToList();
        // SaveAndConfirm and CancelDocument pass a status; both the object and its Id are set.
        if (newDocumentStatus != null)
        {
            document.DocumentStatus = newDocumentStatus;
            document.DocumentStatusId = newDocumentStatus.Id;
        }


        if (!Validate(document)) return;

        // Chosen before saving because the service assigns the Id to new documents.
        var message = document.Id == null ? "Registo Criado!" : "Registo Atualizado!";

        try
        {
            document = await _documentService.SaveDocumentAsync(document);
            // Reloading replaces the model with the stored state, which also resets IsChanged and
            // the status flags.
            await LoadDocumentAsync(document.Id!.Value);
            _toastManager.Show(message, "Successo", "WindowArea");
        }
        catch (Exception e)
        {
            StringBuilder sb = new StringBuilder();
            // Collects the message of the exception and of each inner exception, one per line.
            while (e != null)
            {
                sb.AppendLine(e.Message);
                e = e.InnerException;
            }
            
            _messageDialogManager.Show($"Erro: {sb}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveAndConfirm))]
    public async Task SaveAndConfirm()
    {
        // Calls Save directly, bypassing CanSave, so a document can be confirmed even without
        // pending edits; First throws if no RF mapping has the confirmed status.
        var documentStatus = DocumentStatuses.First(ds => ds.Code == "confirmed");
        await Save(documentStatus);
    }

    protected bool CanSaveAndConfirm()
    {
        // Allows the same codes as IsConfirmButtonVisible: draft and open.
        if (DocumentModel.DocumentStatus == null) return false;

        if (new List<string> { "draft", "open" }.Contains(DocumentModel.DocumentStatus.Code) == false)
        {
            return false;
        }

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanCancelDocument))]
    public async Task CancelDocument()
    {
        if (_messageDialogManager.Show("Tem a certeza que quer cancelar este documento?\nEsta ação não pode ser anulada.", "Confirmação", MessageDialogButton.OKCancel,
                MessageDialogIcon.Question) != MessageDialogResult.OK)
        {
            return;
        }

        // Goes through Save, so any pending edits are stored together with the canceled status.
        var documentStatus = DocumentStatuses.First(ds => ds.Code == "canceled");
        await Save(documentStatus);
    }

    protected bool CanCancelDocument()
    {
        if (DocumentModel.DocumentStatus == null) return false;
        // Accepts draft, open and confirmed, matching the codes behind the cancel button's
        // visibility.
        if (new List<string> { "draft", "open", "confirmed" }.Contains(DocumentModel.DocumentStatus.Code) == false) return false;
        return true;
    }

    protected bool CanSave()
    {
        return DocumentModel.IsChanged;
    }

    /* Auto Commands */
    [RelayCommand]
    private void New()
    {
        // Replaces the current model at once, without asking about unsaved edits.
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
        // Unlike CancelDocument, this only sets the canceled status on the server by its code and
        // then reloads, so pending edits in the model are discarded.
        if (DocumentModel.Id == null) return;
        if (_messageDialogManager.Show("Tem a certeza que quer cancelar este documento?", "Confirmação", MessageDialogButton.OKCancel, MessageDialogIcon.Question) !=
            MessageDialogResult.OK)
        {
            return;
        }

        try
        {
            await _documentService.SetDocumentStatusAsync(DocumentModel.Id.Value, "canceled");
            await LoadDocumentAsync(DocumentModel.Id.Value);
        }
        catch (Exception e)
        {
            _messageDialogManager.Show($"Erro ao cancelar documento: {e.Message}", "Cancelar Documento", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    protected bool CanDuplicate() => DocumentModel.Id.HasValue;

    protected bool CanDelete()
    {
        if (DocumentModel.Id == null) return false;
        if (DocumentModel.DocumentStatus?.Code == "canceled") return false;
        return true;
    }

    [RelayCommand]
    private async Task First()
    {
        // Browsing stays within the RF type and the current model's series; First and Last work
        // from an unsaved document too, and each load discards unsaved edits without asking.
        if (_rfDocumentType == null || DocumentModel.Series == null) return;
        var document = await _documentService.GetFirstAsync(_rfDocumentType.Id!.Value, DocumentModel.Series.Id!.Value);
        if (document == null || document.Id == DocumentModel.Id) return;

        await LoadDocumentAsync(document.Id!.Value);
    }

    [RelayCommand]
    private async Task Next()
    {
        // Next needs a saved Id as the anchor; a result equal to the current document means there
        // is nothing further to move to.
        if (DocumentModel.Id == null) return;
        if (_rfDocumentType == null || DocumentModel.Series == null) return;
        var document = await _documentService.GetNextAsync(_rfDocumentType.Id!.Value, DocumentModel.Series.Id!.Value, DocumentModel.Id.Value);
        if (document == null || document.Id == DocumentModel.Id) return;

        await LoadDocumentAsync(document.Id!.Value);
    }

    [RelayCommand]
    private async Task Previous()
    {
        // Previous likewise needs a saved Id and stops when the service returns the current
        // document.
        if (DocumentModel.Id == null) return;
        if (_rfDocumentType == null || DocumentModel.Series == null) return;
        var document = await _documentService.GetPreviousAsync(_rfDocumentType.Id!.Value, DocumentModel.Series.Id!.Value, DocumentModel.Id.Value);
        if (document == null || document.Id == DocumentModel.Id) return;

        await LoadDocumentAsync(document.Id!.Value);
    }

    [RelayCommand]
    private async Task Last()
    {
        if (_rfDocumentType == null || DocumentModel.Series == null) return;
        var document = await _documentService.GetLastAsync(_rfDocumentType.Id!.Value, DocumentModel.Series.Id!.Value);
        if (document == null || document.Id == DocumentModel.Id) return;

        await LoadDocumentAsync(document.Id!.Value);
    }
}
