/*
 * Drives the detail screen for documents of the "EC" document type. It creates a blank document or
 * loads a saved one, edits its header and lines, and saves, confirms or cancels it. It also moves
 * to the first, previous, next or last document in the same series. InitializeAsync runs
 * RefreshData to load the reference data (the EC type, status mappings, statuses, the session
 * terminal's series, all series, units of measure) and only then calls PrepareNewDocument or
 * LoadDocumentAsync, which depend on that data. All editing goes through DocumentModel, whose
 * change events are rewired each time the model is replaced. Every successful save or status
 * change reloads the document from the service.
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
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using Shared.Util;
using System.Collections.ObjectModel;
using System.Text;

namespace Backoffice.UI.ViewModels
{
    public partial class DocumentECDetailVM : ObservableValidator
    {
        /// <summary>
        /// Raised by Cancel, and by InitializeAsync after an initialization error has been shown.
        /// </summary>
        public event Action? RequestClose;

        /// <summary>
        /// Services are resolved from the service locator as field initializers, so they are
        /// available before the constructor starts InitializeAsync.
        /// </summary>
        private readonly IEntityEventStore _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        private readonly SessionManager _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        private readonly IDocumentService _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        private readonly IDocumentStatusService _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        private readonly IDocumentTypeService _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
        private readonly IMessageDialogManager _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        private readonly IProductService _productService = ServiceLocator.GetRequiredService<IProductService>();
        private readonly IUOMService _uomService = ServiceLocator.GetRequiredService<IUOMService>();
        private readonly ISeriesService _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        private readonly ITerminalService _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        private readonly IToastManager _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
        private readonly IUIThreadHelper _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

        /// <summary>
        /// Used by Validate on the cloned entity that Save builds, never on DocumentModel itself.
        /// </summary>
        private readonly DocumentValidator _documentValidator = new();

        /// <summary>
        /// Set by RefreshData; the title, status lookups, mapping filters and navigation all read
        /// its Id.
        /// </summary>
        private DocumentType? _ecDocumentType;
        /// <summary>
        /// Holds mappings for every document type; each lookup filters them by the EC type's Id to
        /// read IsInitial, IsFinal and AllowEdit.
        /// </summary>
        private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = new();
        private Terminal? _terminal;
        /// <summary>
        /// The current terminal's series, used as the default series of a new document.
        /// </summary>
        private Series? _terminalSeries;

        /// <summary>
        /// Replacing the model refreshes the dependent properties and re-evaluates the commands
        /// listed here; IsConfirmButtonVisible and IsCancelDocumentButtonVisible are not listed, so
        /// the methods that replace the model raise them by hand.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsEditMode))]
        [NotifyPropertyChangedFor(nameof(DocumentTitle))]
        [NotifyPropertyChangedFor(nameof(IsPromisedDeliveryDateEnabled))]
        [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveAndConfirmCommand))]
        [NotifyCanExecuteChangedFor(nameof(CancelDocumentCommand))]
        private DocumentModel documentModel = new();

        /// <summary>
        /// A saved document shows the type description plus its barcode, for example
        /// "&lt;description&gt; 123"; an unsaved one shows "Criar " plus the description.
        /// </summary>
        public string DocumentTitle => DocumentModel.Id.HasValue ? _ecDocumentType?.Description + " " + DocumentModel.Barcode : "Criar " + _ecDocumentType?.Description;

        /// <summary>
        /// Statuses mapped to the EC type in mapping SortOrder; LoadDocumentAsync may append a
        /// status that is not among them.
        /// </summary>
        [ObservableProperty] private ObservableCollection<DocumentStatus> documentStatuses = [];

        /// <summary>
        /// Changing the selection re-evaluates RemoveLineCommand, which needs a selected line.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))] public DocumentLineModel? selectedLine;

        [ObservableProperty] public ObservableCollection<UOM> uoms = [];

        [ObservableProperty] public ObservableCollection<Series> series = [];

        /// <summary>
        /// IsClosed and AllowEdit are copied from the current status's mapping (IsFinal and
        /// AllowEdit) whenever the model is replaced.
        /// </summary>
        [ObservableProperty] private bool isClosed;

        [ObservableProperty] private bool allowEdit;

        public bool IsEditMode => DocumentModel.Id.HasValue;

        /// <summary>
        /// The promised delivery date stays editable for any status except code "finished",
        /// including when there is no status.
        /// </summary>
        public bool IsPromisedDeliveryDateEnabled => DocumentModel.DocumentStatus?.Code != "finished";

        public bool IsConfirmButtonVisible => DocumentModel.DocumentStatus?.Code == "open" || DocumentModel.DocumentStatus?.Code == "draft";
        /// <summary>
        /// Cancel is offered only for saved documents in "open", "draft" or "confirmed".
        /// </summary>
        public bool IsCancelDocumentButtonVisible => DocumentModel.Id.HasValue && (DocumentModel.DocumentStatus?.Code == "open" || DocumentModel.DocumentStatus?.Code == "draft" || DocumentModel.DocumentStatus?.Code == "confirmed");

        /// <summary>
        /// InitializeAsync is not awaited, so the constructor returns at its first await and data
        /// arrives later; its own try/catch handles the failures.
        /// </summary>
        public DocumentECDetailVM(Guid? documentId = null)
        {
            InitializeAsync(documentId);
        }

        /// <summary>
        /// Reference data must be loaded before either branch, because both resolve statuses,
        /// series and mappings from it; any exception shows its message and raises RequestClose.
        /// </summary>
        protected async Task InitializeAsync(Guid? documentId)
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
                _messageDialogManager.Show(ex.Message, "Erro interno");
                RequestClose?.Invoke();
            }
        }

        /// <summary>
        /// First throws when no document type has code "EC". RefreshDocumentStatuses needs
        /// _ecDocumentType, so the steps run in sequence, while series and units of measure are
        /// independent and load concurrently.
        /// </summary>
        protected async Task RefreshData()
        {
            var allDocumentTypes = await _documentTypeService.GetAllAsync();
            _ecDocumentType = allDocumentTypes.First(t => t.Code == "EC");

            _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync();
            await RefreshDocumentStatuses();

            await RefreshTerminal();

            await Task.WhenAll(RefreshSeries(), RefreshUOMs());
        }

        protected async Task RefreshDocumentStatuses()
        {
            // Loads each mapping's DocumentStatus navigation, which the projection below reads.
            string[] includes =
            [
                nameof(DocumentTypeDocumentStatusMapping.DocumentStatus),
            ];

            var ecDocumentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetByDocumentTypeIdAsync(_ecDocumentType!.Id!.Value, includes);

            // Orders by mapping SortOrder and drops mappings whose status did not load.
            var documentStatuses = ecDocumentTypeDocumentStatusMappings
                .OrderBy(dsm => dsm.SortOrder)
                .Where(dsm => dsm.DocumentStatus is not null)
                .Select(dsm => dsm.DocumentStatus)
                .ToList();

            // The bound collection is cleared and refilled through the UI thread helper.
            _uiThreadHelper.RunOnUIThread(() =>
            {
                DocumentStatuses.Clear();
                foreach (var ds in documentStatuses)
                {
                    DocumentStatuses.Add(ds!);
                }
            });
        }

        /// <summary>
        /// The session must carry a terminal Id and the terminal a series Id, or the Value accesses
        /// throw.
        /// </summary>
        protected async Task RefreshTerminal()
        {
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

        /// <summary>
        /// The model's series is cleared before the list is rebuilt and then reselected by Id, so
        /// it holds an instance from the new list; if that Id is gone, the series stays null.
        /// </summary>
        protected async Task RefreshSeries()
        {
            var series = await _seriesService.GetAllAsync();

            _uiThreadHelper.RunOnUIThread(() =>
            {
                var selectedSeriesId = DocumentModel.Series?.Id;
                DocumentModel.Series = null;
                Series.Clear();
                foreach (var serie in series)
                {
                    Series.Add(serie);
                }
                if (selectedSeriesId.HasValue)
                {
                    DocumentModel.Series = Series.FirstOrDefault(s => s.Id == selectedSeriesId);
                }
            });
        }

        /// <summary>
        /// First throws if no EC mapping is flagged IsInitial; the status is taken from
        /// DocumentStatuses by Id so that it is the same instance the bound list holds.
        /// </summary>
        private DocumentStatus GetInitialDocumentStatus()
        {
            var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings
                .First(m => m.DocumentTypeId == _ecDocumentType?.Id && m.IsInitial);

            return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
        }

        /// <summary>
        /// Builds a blank EC document dated today, with the initial status and the terminal's
        /// series taken from the Series list. IsChanged is reset afterwards so Save stays disabled
        /// until the user edits something.
        /// </summary>
        private void PrepareNewDocument()
        {
            DocumentModel = new DocumentModel
            {
                Date = DateTime.Today,
                DocumentType = _ecDocumentType,
                DocumentStatus = GetInitialDocumentStatus(),
                Series = Series.FirstOrDefault(s => s.Id == _terminalSeries!.Id),
            };
            DocumentModel.IsChanged = false;

            // First throws if the initial status has no EC mapping; the mapping decides whether
            // the new document is closed or editable.
            var ecDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _ecDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
            IsClosed = ecDocumentStatusMapping.IsFinal;
            AllowEdit = ecDocumentStatusMapping.AllowEdit;

            OnPropertyChanged(nameof(IsConfirmButtonVisible));
            OnPropertyChanged(nameof(IsCancelDocumentButtonVisible));
        }

        /// <summary>
        /// Copies the current document's data into an unsaved one: a null Id makes the next save
        /// create a document. Line allocations are cleared, the date becomes today and the status
        /// is reset to the initial status.
        /// </summary>
        private void DuplicateDocument()
        {
            var document = DocumentModel.GetEntity();

            document.Id = null;
            foreach (var dl in document.DocumentLines ?? [])
            {
                dl.DocumentLineAllocations = [];
            }

            DocumentModel = new DocumentModel(document)
            {
                Date = DateTime.Today,
                DocumentStatus = GetInitialDocumentStatus(),
            };
            DocumentModel.IsChanged = false;

            var ecDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _ecDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
            IsClosed = ecDocumentStatusMapping.IsFinal;
            AllowEdit = ecDocumentStatusMapping.AllowEdit;

            OnPropertyChanged(nameof(IsConfirmButtonVisible));
            OnPropertyChanged(nameof(IsCancelDocumentButtonVisible));
        }

        /// <summary>
        /// Throws when the document is missing or its lines did not load. InitializeAsync, Save and
        /// Delete catch this; the navigation commands do not.
        /// </summary>
        public async Task LoadDocumentAsync(Guid documentId)
        {
            var document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentECIncludes);
            if (document is null)
                throw new Exception("Documento não encontrado");

            if (document.DocumentLines is null)
                throw new Exception("Documento sem linhas");

            var documentModel = new DocumentModel(document);

            // The loaded status is swapped for the matching instance in DocumentStatuses, so
            // reference-based selection finds it; a status outside the list is appended instead.
            if (documentModel.DocumentStatus is not null)
            {
                var documentStatus = DocumentStatuses.FirstOrDefault(ds => ds.Id == documentModel.DocumentStatusId);
                if (documentStatus is null)
                {
                    DocumentStatuses.Add(documentModel.DocumentStatus);
                }
                else
                {
                    documentModel.DocumentStatus = documentStatus;
                }
            }
            // The series is likewise resolved from the Series list by SeriesId and becomes null if
            // the list lacks it.
            documentModel.Series = Series.FirstOrDefault(s => s.Id == documentModel.SeriesId);

            // Reset before assignment so the loaded document starts unchanged and Save is
            // disabled.
            documentModel.IsChanged = false;

            DocumentModel = documentModel;

            // FirstOrDefault here: a status without an EC mapping leaves the document closed and
            // not editable.
            var ecDocumentStatusMapping = _documentTypeDocumentStatusMappings.FirstOrDefault(m => m.DocumentTypeId == _ecDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
            IsClosed = ecDocumentStatusMapping?.IsFinal ?? true;
            AllowEdit = ecDocumentStatusMapping?.AllowEdit ?? false;

            OnPropertyChanged(nameof(IsConfirmButtonVisible));
            OnPropertyChanged(nameof(IsCancelDocumentButtonVisible));
        }

        /// <summary>
        /// Moves both event subscriptions from the old model to the new one and disposes the old
        /// model, so handlers only react to the displayed document.
        /// </summary>
        partial void OnDocumentModelChanged(DocumentModel? oldValue, DocumentModel newValue)
        {
            if (oldValue is not null)
            {
                oldValue.PropertyChanged -= DocumentModel_PropertyChanged;
                oldValue.DocumentLinePropertyChanged -= DocumentModel_DocumentLinePropertyChanged;
                oldValue.Dispose();
            }

            if (newValue is not null)
            {
                newValue.PropertyChanged += DocumentModel_PropertyChanged;
                newValue.DocumentLinePropertyChanged += DocumentModel_DocumentLinePropertyChanged;
            }
        }

        /// <summary>
        /// An IsChanged change re-evaluates CanSave. Any change of customer, including clearing it,
        /// replaces the delivery address with the customer's fiscal address or null.
        /// </summary>
        private void DocumentModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DocumentModel.IsChanged):
                    SaveCommand.NotifyCanExecuteChanged();
                    break;
                case nameof(DocumentModel.Customer):
                    DocumentModel.DeliveryCustomerAddress = DocumentModel.Customer?.FiscalAddress;
                    break;
            }
        }

        /// <summary>
        /// When a line's product changes, its unit and packaging are derived: no product clears
        /// both. Product type "packagedegg" takes the base unit from Uoms plus the product's first
        /// packaging; any other product takes its own unit and no packaging.
        /// </summary>
        private void DocumentModel_DocumentLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not DocumentLineModel documentLine)
                return;

            if (e.PropertyName == nameof(documentLine.Product))
            {
                if (documentLine.Product is null)
                {
                    documentLine.UOM = null;
                    documentLine.ProductPackaging = null;
                }
                else if (documentLine.Product.ProductType.Code == "packagedegg")
                {
                    documentLine.UOM = Uoms.FirstOrDefault(uom => uom.Id == UOM.BaseUnitId);
                    documentLine.ProductPackaging = documentLine.Product.ProductPackagings?.FirstOrDefault();
                }
                else
                {
                    documentLine.UOM = documentLine.Product.UOM;
                    documentLine.ProductPackaging = null;
                }
            }
        }

        /// <summary>
        /// Searches active customers with their addresses loaded, which the address logic in
        /// DocumentModel_PropertyChanged uses.
        /// </summary>
        [RelayCommand]
        private void CustomerSearch()
        {
            string[] includes = [
                nameof(Customer.CustomerAddresses),
            ];

            var customerFilter = new CustomerFilter()
            {
                Active = true,
            };

            var customerSearchWindow = new CustomerSearchWindow(customerFilter, includes);
            // Unlike the product search, only a null dialog result or a null selection aborts
            // here.
            if (customerSearchWindow.ShowDialog() is null || customerSearchWindow.Result is null)
                return;

            DocumentModel.Customer = new CustomerModel(customerSearchWindow.Result);
        }


        [RelayCommand]
        private void CustomerClear()
        {
            DocumentModel.Customer = null;
        }

        /// <summary>
        /// Opens the product search only when the selected line has no reference typed.
        /// </summary>
        [RelayCommand]
        private async Task ReferenceDoubleClick()
        {
            if (SelectedLine is null)
                return;

            if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
            {
                var productSearchWindow = new ProductSearchWindow();
                if (productSearchWindow.ShowDialog() != true || productSearchWindow.Result is null)
                    return;

                await LoadProduct(SelectedLine, productSearchWindow.Result.Id!.Value);
            }
        }

        /// <summary>
        /// Returns false when no line is selected, the search is abandoned or the typed reference
        /// matches no product. Returns true when a product is loaded or the reference still equals
        /// the current product's, in which case no service call is made.
        /// </summary>
        public async Task<bool> OnReferenceLostFocus()
        {
            if (SelectedLine is null)
                return false;

            if (string.IsNullOrWhiteSpace(SelectedLine.ProductReference))
            {
                var productSearchWindow = new ProductSearchWindow();
                if (productSearchWindow.ShowDialog() != true || productSearchWindow.Result is null)
                    return false;

                await LoadProduct(SelectedLine, productSearchWindow.Result.Id!.Value);
                return true;
            }

            if (SelectedLine.ProductReference == SelectedLine.Product?.Reference)
                return true;

            var product = await _productService.FindByReferenceAsync(SelectedLine.ProductReference!);
            if (product is null)
                return false;

            await LoadProduct(SelectedLine, product.Id!.Value);

            return true;
        }

        /// <summary>
        /// Loads the unit, product type and packagings that
        /// DocumentModel_DocumentLinePropertyChanged reads; assigning Product triggers that
        /// handler.
        /// </summary>
        protected async Task LoadProduct(DocumentLineModel documentLine, Guid productId)
        {
            string[] productIncludes =
            [
                nameof(Product.UOM),
                nameof(Product.ProductType),
                nameof(Product.ProductPackagings),
            ];
            var product = await _productService.FindByIdAsync(productId, productIncludes);
            documentLine.Product = product;
        }

        /// <summary>
        /// Always reports success after appending a new line.
        /// </summary>
        public bool OnEndOfLine() 
        {
            AddLine();
            return true;
        }

        [RelayCommand]
        public void AddLine()
        {
            // The new line is selected at once, so typing continues on it.
            var line = new DocumentLineModel();

            DocumentModel.DocumentLines.Add(line);
            SelectedLine = line;
        }

        /// <summary>
        /// After removal, the selection stays at the same index or moves to the new last line. For
        /// example, removing index 2 of 3 lines leaves 2 lines and selects int.Min(2, 1) = 1.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRemoveLine))]
        public async Task RemoveLine()
        {
            if (SelectedLine is null) 
                return;

            var selectedLineIndex = DocumentModel.DocumentLines.IndexOf(SelectedLine);

            DocumentModel.DocumentLines.Remove(SelectedLine);

            // When the last line is removed, no other line remains to select.
            if (DocumentModel.DocumentLines.Count == 0)
                return;

            var newSelectedLineIndex = int.Min(selectedLineIndex, DocumentModel.DocumentLines.Count - 1);
            SelectedLine = DocumentModel.DocumentLines[newSelectedLineIndex];

            await Task.CompletedTask;
        }

        private bool CanRemoveLine() => SelectedLine is not null;

        [RelayCommand]
        public void GridDoubleClick(DocumentLine? selectedLine)
        {
        }

        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Shows the validator's reason in an error dialog and returns false when validation fails.
        /// </summary>
        protected bool Validate(Document document)
        {
            var validationResult = _documentValidator.Validate(document);
            if (!validationResult.IsValid)
            {
                _messageDialogManager.Show(validationResult.Reason!, "Erro Validação", MessageDialogButton.Ok, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works on a clone of the entity so that filtering lines and overriding the status do not
        /// alter the displayed model. SaveAndConfirm and CancelDocument pass the target status.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save(DocumentStatus? newDocumentStatus = null)
        {
            var document = DocumentModel.GetEntity().GetClone();

            // Lines without a product, such as a blank row added by AddLine, are not saved.
            document.DocumentLines = document.DocumentLines!.Where(dl => dl.Product is not null).ToList();

            if (newDocumentStatus is not null)
            {
                document.DocumentStatus = newDocumentStatus;
                document.DocumentStatusId = newDocumentStatus.Id;
            }

            if (!Validate(document))
                return;

            // Chosen before saving, because the saved document comes back with an Id.
            var createOrUpdateMessage = document.Id is null ? "Registo Criado!" : "Registo Atualizado!";

            try
            {
                document = await _documentService.SaveDocumentAsync(document);

                // Reloading replaces DocumentModel with the server copy, which resets IsChanged
                // and the closed/editable flags.
                await LoadDocumentAsync(document.Id!.Value);

                _toastManager.Show(createOrUpdateMessage, "Successo", "WindowArea");
            }
            catch (Exception ex)
            {
                // Walks the InnerException chain and collects each message on its own line.
                var exceptionMessages = new StringBuilder();
                while (ex is not null)
                {
                    exceptionMessages.AppendLine(ex.Message);
                    ex = ex.InnerException!;
                }
                _messageDialogManager.Show("Erro: " + exceptionMessages, "Erro", MessageDialogButton.Ok, MessageDialogIcon.Error);
            }
        }
        protected bool CanSave() => DocumentModel.IsChanged;

        /// <summary>
        /// Saves the current edits with status "confirmed"; First throws if that status is not in
        /// DocumentStatuses.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveAndConfirm))]
        public async Task SaveAndConfirm()
        {
            var confirmedDocumentStatus = DocumentStatuses.First(ds => ds.Code == "confirmed");
            await Save(confirmedDocumentStatus);
        }
        /// <summary>
        /// Allowed only from "draft" or "open", matching IsConfirmButtonVisible.
        /// </summary>
        protected bool CanSaveAndConfirm()
        {
            if (DocumentModel.DocumentStatus is null)
                return false;

            List<string> validStatus = ["draft", "open"];
            if (!validStatus.Contains(DocumentModel.DocumentStatus.Code!))
                return false;

            return true;
        }

        /// <summary>
        /// After confirmation, saves the whole model with status "canceled", so pending edits are
        /// validated and stored along with the cancellation.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCancelDocument))]
        public async Task CancelDocument()
        {
            var res = _messageDialogManager.Show("Tem a certeza que quer cancelar este documento?\nEsta ação não pode ser anulada.", "Confirmação", MessageDialogButton.OkCancel, MessageDialogIcon.Asterisk);
            if (res != MessageDialogResult.OK)
                return;

            var canceledDocumentStatus = DocumentStatuses.First(ds => ds.Code == "canceled");
            await Save(canceledDocumentStatus);
        }
        /// <summary>
        /// Allowed from "draft", "open" or "confirmed".
        /// </summary>
        protected bool CanCancelDocument()
        {
            if (DocumentModel.DocumentStatus is null)
                return false;

            List<string> validStatus = ["draft", "open", "confirmed"];
            if (!validStatus.Contains(DocumentModel.DocumentStatus.Code!))
                return false;

            return true;
        }

        /// <summary>
        /// Replaces the current model with a blank document without asking about unsaved edits.
        /// </summary>
        [RelayCommand]
        void New()
        {
            PrepareNewDocument();
        }

        [RelayCommand(CanExecute = nameof(CanDuplicate))]
        void Duplicate()
        {
            DuplicateDocument();
        }

        /// <summary>
        /// Only a saved document can be duplicated.
        /// </summary>
        protected bool CanDuplicate() => DocumentModel.Id.HasValue;

        /// <summary>
        /// Cancels through the status service by Id instead of saving the model, so unsaved edits
        /// are discarded by the reload that follows.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDelete))]
        async Task Delete()
        {
            if (!DocumentModel.Id.HasValue)
                return;

            var res = _messageDialogManager.Show("Tem a certeza que quer cancelar este documento?", "Confirmação", MessageDialogButton.OkCancel, MessageDialogIcon.Asterisk);
            if (res != MessageDialogResult.OK)
                return;

            try
            {
                await _documentService.SetDocumentStatusAsync(DocumentModel.Id.Value, "canceled");

                await LoadDocumentAsync(DocumentModel.Id.Value);
            }
            catch (Exception ex)
            {
                _messageDialogManager.Show("Erro ao cancelar documento: " + ex.Message, "Cancelar Documento", MessageDialogButton.Ok, MessageDialogIcon.Error);
            }
        }

        /// <summary>
        /// Enabled for saved documents that are not already "canceled".
        /// </summary>
        protected bool CanDelete()
        {
            if (!DocumentModel.Id.HasValue)
                return false;

            if (DocumentModel.DocumentStatus?.Code == "canceled")
                return false;
           
            return true;
        }

        /// <summary>
        /// Navigation is scoped to the EC type and the current series. It does nothing when no
        /// document is found or the result is the one already shown, and it replaces the model
        /// without checking IsChanged.
        /// </summary>
        [RelayCommand]
        async Task First()
        {
            if (_ecDocumentType == null || DocumentModel.Series == null)
                return;

            var document = await _documentService.GetFirstAsync(_ecDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value);
            if (document == null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync(document.Id!.Value);
        }

        [RelayCommand]
        async Task Next()
        {
            // Next and Previous need a saved document as the reference point; First and Last work
            // from an unsaved one.
            if (!DocumentModel.Id.HasValue)
                return;

            if (_ecDocumentType == null || DocumentModel.Series == null)
                return;

            var document = await _documentService.GetNextAsync(_ecDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value, DocumentModel.Id!.Value);
            if (document == null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync(document.Id!.Value);
        }

        [RelayCommand]
        async Task Previous()
        {
            if (!DocumentModel.Id.HasValue)
                return;

            if (_ecDocumentType == null || DocumentModel.Series == null)
                return;

            var document = await _documentService.GetPreviousAsync(_ecDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value, DocumentModel.Id!.Value);
            if (document == null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync(document.Id!.Value);
        }

        [RelayCommand]
        async Task Last()
        {
            if (_ecDocumentType == null || DocumentModel.Series == null)
                return;

            // A failing LoadDocumentAsync is not caught in any navigation command.
            var document = await _documentService.GetLastAsync(_ecDocumentType!.Id!.Value, DocumentModel.Series!.Id!.Value);
            if (document == null || document.Id == DocumentModel.Id)
                return;

            await LoadDocumentAsync(document.Id!.Value);
        }
    }
}
