/*
 * Backs a dialog for editing the allocations of one document line. The constructor checks the
 * arguments each operation type requires, resolves services from the service locator, then starts
 * initialization without awaiting it. Initialization loads reference data in parallel, points
 * allocation destination handling units at instances from the supplied list, and wraps the entity
 * in a DocumentLineModel. Commands add, remove, pack and unpack allocations around
 * SelectedDocumentLineAllocation, and leaving the origin cell opens a stock search that fills
 * origin data. Save validates and raises RequestClose with the entity; Cancel and failed
 * initialization raise it with false and null.
 */
using Backoffice.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common.Models;
using Shared.Data.Entities;
using Shared.Data.ValueObjects;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System.Collections.ObjectModel;

namespace Backoffice.UI.ViewModels
{
    public partial class DocumentLineDetailVM : ObservableObject
    {
        #region Private variables
        private readonly IEggProductionSystemService _eggProductionSystemService;
        private readonly IHandlingUnitTypeService _handlingUnitTypeService;
        private readonly IInventoryService _inventoryService;
        private readonly ILogger<DocumentLineDetailVM> _logger;
        private readonly ILotTypeService _lotTypeService;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly IUOMService _uomService;

        /// <summary>
        /// Raw entity passed in; the editable copy is the DocumentLine property. The CanPack and
        /// CanUnpack checks read the line type from this field, while the edit commands work
        /// through the DocumentLine model.
        /// </summary>
        private DocumentLine _documentLine;
        /// <summary>
        /// Set by RefreshHandlingUnitTypesAsync and read by PackDocumentLineAllocation, so it stays
        /// null until initialization has loaded the handling unit types.
        /// </summary>
        private HandlingUnitType _palletHandlingUnitType;
        private DateTime? _layDate;
        private string? _eggProducerCode;
        private OperationType _operationType;
        private Series _series;
        private List<LotType> _lotTypes = new List<LotType>(); 
        /// <summary>
        /// The caller's list reference, stored as is; after initialization the HandlingUnits
        /// property holds this same instance, so units added there also appear in the caller's
        /// list.
        /// </summary>
        private List<HandlingUnit> _handlingUnits = new List<HandlingUnit>();
        /// <summary>
        /// Required for Outgoing, Internal and Hatchery operations; it becomes the location filter
        /// of the stock search in OnOriginCellLostFocus.
        /// </summary>
        private Location? _originLocation;
        private bool _movesPackages;

        #endregion

        #region Events

        /// <summary>
        /// First argument tells whether the edit was accepted; the second is the resulting entity,
        /// or null when Cancel runs or initialization fails.
        /// </summary>
        public event Action<bool, DocumentLine?> RequestClose;

        #endregion

        #region Properties

        [ObservableProperty]
        DocumentLineModel documentLine;

        [ObservableProperty]
        ObservableCollection<EggProductionSystem> eggProductionSystems = new ObservableCollection<EggProductionSystem>();

        [ObservableProperty]
        List<HandlingUnit> handlingUnits = new List<HandlingUnit>();

        [ObservableProperty]
        ObservableCollection<UOM> uoms = new ObservableCollection<UOM>();

        /// <summary>
        /// Changing the selection re-evaluates whether the remove, pack and unpack commands can
        /// run. Editing a property of the same selected allocation does not, which is why pack and
        /// unpack raise the notifications themselves.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RemoveDocumentLineAllocationCommand))]
        [NotifyCanExecuteChangedFor(nameof(PackDocumentLineAllocationCommand))]
        [NotifyCanExecuteChangedFor(nameof(UnpackDocumentLineAllocationCommand))]
        DocumentLineAllocationModel selectedDocumentLineAllocation;

        [ObservableProperty]
        bool isViewMode;

        [ObservableProperty]
        bool isLayDateReadonly;

        [ObservableProperty]
        bool isIncoming;

        [ObservableProperty]
        bool isProduction;
        #endregion

        #region Initialization

        /// <summary>
        /// Argument checks run before any service is resolved, so a missing origin, lay date or
        /// producer code throws out of the constructor. Data loading is not awaited: DocumentLine
        /// and HandlingUnits are filled in later, and load errors are handled inside
        /// InitializeAsync rather than here.
        /// </summary>
        public DocumentLineDetailVM(OperationType operationType, bool isViewMode, Series series, DocumentLine documentLine, List<Shared.Data.Entities.HandlingUnit> handlingUnits, DateTime? layDate = null, string? eggProducerCode = null, Location? originLocation = null, bool movesPackages = false)
        {
            _operationType = operationType;
            IsViewMode = isViewMode;
            _series = series;
            _documentLine = documentLine;
            _handlingUnits = handlingUnits;
            _layDate = layDate;
            _eggProducerCode = eggProducerCode;
            _originLocation = originLocation;
            _movesPackages = movesPackages;

            // These operations take stock from an existing place, so the stock search needs a
            // starting location.
            if (_operationType == OperationType.Outgoing || _operationType == OperationType.Internal || _operationType == OperationType.Hatchery)
            {
                if (_originLocation == null)
                    throw new ArgumentNullException("Erro Interno - Parametro em falta (_originLocation)");
            }

            // Hatchery is the only operation that also needs a lay date and a producer code.
            if (_operationType == OperationType.Hatchery)
            {
                if (_layDate == null || _eggProducerCode == null)
                    throw new ArgumentNullException("Erro Interno - Parametro em falta (_layDate is null || _eggProducerCode)");
            }

            _eggProductionSystemService = ServiceLocator.GetRequiredService<IEggProductionSystemService>();
            _handlingUnitTypeService = ServiceLocator.GetRequiredService<IHandlingUnitTypeService>();
            _inventoryService = ServiceLocator.GetRequiredService<IInventoryService>();
            _logger = ServiceLocator.GetRequiredService<ILogger<DocumentLineDetailVM>>();
            _lotTypeService = ServiceLocator.GetRequiredService<ILotTypeService>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _uomService = ServiceLocator.GetRequiredService<IUOMService>();

            // Started without awaiting, so the constructor returns before any data is loaded.
            InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                await RefreshDataAsync();

                // Hatchery is treated as incoming, along with Incoming itself.
                IsIncoming = new[] { OperationType.Incoming, OperationType.Hatchery }.Contains(_operationType);
                IsProduction = _operationType == OperationType.ProductionIn;

                // A null allocation collection counts as empty. Each destination handling unit is
                // replaced by the instance in _handlingUnits with the same identifier, so an
                // allocation and the HandlingUnits list share one object. First throws if no
                // identifier matches, and the catch below then closes the dialog.
                foreach (var documentLineAllocation in _documentLine.DocumentLineAllocations ?? [])
                {
                    if (documentLineAllocation.DestinationHandlingUnit != null)
                    {
                        documentLineAllocation.DestinationHandlingUnit = _handlingUnits.First(hu => hu.HandlingUnitIdentifier == documentLineAllocation.DestinationHandlingUnit.HandlingUnitIdentifier);
                    }
                }

                // The model is built only after the remapping, from the entity that already holds
                // the shared instances.
                this.DocumentLine = new DocumentLineModel(_documentLine);
                this.HandlingUnits = _handlingUnits;
            }
            catch (Exception ex)
            {
                // Covers errors from loading, the pallet type lookup and the remapping: the error
                // is logged and shown, then the dialog is asked to close with no result.
                _logger.LogError(ex, "Erro ao inicializar DocumentLineDetailVM");
                _messageDialogManager.Show(
                    ex.Message,
                    "Erro interno"
                );
                RequestClose?.Invoke(false, null);
            }
        }

        private async Task RefreshDataAsync()
        {
            // The four loads run concurrently. If any one fails, WhenAll faults and
            // InitializeAsync handles the failure.
            await Task.WhenAll(RefreshEggProductionSystemsAsync(),
                               RefreshHandlingUnitTypesAsync(),
                               RefreshLotTypesAsync(),
                               RefreshUomsAsync());
        }

        private async Task RefreshEggProductionSystemsAsync()
        {
            var serverEggProductionSystems = await _eggProductionSystemService.GetAllAsync();
            // The bound ObservableCollection is cleared and refilled on the UI thread once the
            // service result has arrived.
            _uiThreadHelper.RunOnUIThread(() =>
            {
                EggProductionSystems.Clear();
                foreach (var eggProductionSystem in serverEggProductionSystems)
                {
                    EggProductionSystems.Add(eggProductionSystem);
                }
            });
        }

        private async Task RefreshHandlingUnitTypesAsync()
        {
            var handlingUnitTypes = await _handlingUnitTypeService.GetAllAsync();
            // First throws if no type has the pallet code, and initialization then fails.
            _palletHandlingUnitType = handlingUnitTypes.First(hut => hut.Code == HandlingUnitType.PalletCode);
        }

        private async Task RefreshLotTypesAsync()
        {
            _lotTypes = await _lotTypeService.GetAllAsync();
        }

        private async Task RefreshUomsAsync()
        {
            var serverUoms = await _uomService.GetAllAsync();

            _uiThreadHelper.RunOnUIThread(() =>
            {
                Uoms.Clear();
                foreach (var uom in serverUoms)
                {
                    Uoms.Add(uom);
                }
            });
        }

        #endregion

        #region Events 

        /// <summary>
        /// Returns false when nothing is selected or the search is cancelled, and true when the
        /// origin was already set or has just been filled. The modal search is filtered by the
        /// origin location and by the line's product or, for package lines, by the raw and graded
        /// egg product types.
        /// </summary>
        public async Task<bool> OnOriginCellLostFocus()
        {
            if (SelectedDocumentLineAllocation == null) return false;

            if (SelectedDocumentLineAllocation.OriginLocation != null) return true;

            bool? dialogResult = null;

            var filter = new InventoryFilter
            {
                LocationId = _originLocation!.Id!.Value,
            };

            // Package lines accept any raw or graded egg stock; other lines are limited to the
            // line's own product.
            if (_documentLine.DocumentLineType == DocumentLineType.Package)
            {
                filter.ProductTypeIds = [ProductType.RawEggId, ProductType.GradedEggId];
            }
            else
            {
                filter.ProductId = DocumentLine.ProductId!.Value;
            }

            var stockLevelSearchWindow = new StockLevelSearchWindow(filter);

            dialogResult = stockLevelSearchWindow.ShowDialog();
            var result = stockLevelSearchWindow.Result;

            // A dialog result of null or false, or a missing selection, leaves the allocation
            // untouched.
            if (!dialogResult.HasValue || !dialogResult.Value || result is null)
            {
                return false;
            }

            SelectedDocumentLineAllocation.OriginLocation = result.Location;
            SelectedDocumentLineAllocation.Lot = result.Lot;
            SelectedDocumentLineAllocation.OriginHandlingUnit = result.HandlingUnit;
            SelectedDocumentLineAllocation.UOM = result.UOM;

            // When the chosen stock sits in a handling unit with exactly one stock level, the
            // whole unit is moved. It becomes the destination and its quantity becomes the
            // allocation quantity. Example: a pallet holding one level of 360 sets Quantity to
            // 360. With two levels, only the origin fields set above change.
            if (result.HandlingUnit != null)
            {
                var stockLevels = await _inventoryService.GetStockLevelsAsync(new InventoryFilter
                {
                    HandlingUnitId = result.HandlingUnit.Id
                });

                if (stockLevels.Count == 1)
                {
                    HandlingUnits.Add(result.HandlingUnit);

                    SelectedDocumentLineAllocation.DestinationHandlingUnit = result.HandlingUnit;
                    SelectedDocumentLineAllocation.Quantity = stockLevels[0].Quantity;
                }
            }

            return true;
        }

        #endregion

        #region Commands

        /// <summary>
        /// The new allocation defaults to the quantity still open. Example: ordered 100 with
        /// allocations of 40 and 30 gives 30, while allocations totalling 120 give 0 because of
        /// Math.Max. Selecting it afterwards refreshes which commands can run.
        /// </summary>
        [RelayCommand]
        void AddDocumentLineAllocation()
        {
            var orderedQuantity = DocumentLine.OrderedQuantity;
            var totalQuantity = DocumentLine.DocumentLineAllocations.Sum(a => a.Quantity);
            var remainingQuantity = Math.Max(orderedQuantity - totalQuantity, 0);

            var documentLineAllocation = new DocumentLineAllocationModel
            {
                Product = DocumentLine.Product,
                Quantity = remainingQuantity,
                UOM = DocumentLine.UOM
            };

            // Lot-tracked products get a new lot with this series and the product's requirements.
            // Its code starts empty, so Validate rejects the allocation until a code is entered.
            if (DocumentLine.Product.StockTrackingType.Code == "lot")
            {
                documentLineAllocation.Lot = new Lot
                {
                    LotType = DocumentLine.Product.ProductType.LotType!,
                    Series = _series,
                    Product = DocumentLine.Product,
                    EggProductionSystemRequirement = DocumentLine.Product.EggProductionSystemRequirement,
                    EggProducerCodeRequirement = DocumentLine.Product.EggProducerCodeRequirement,
                    LayDateRequirement = DocumentLine.Product.LayDateRequirement,
                    ProductionDateRequirement = DocumentLine.Product.ProductionDateRequirement,
                    BestBeforeDateRequirement = DocumentLine.Product.BestBeforeDateRequirement
                };
            }

            DocumentLine.DocumentLineAllocations.Add(documentLineAllocation);
            SelectedDocumentLineAllocation = documentLineAllocation;
        }

        /// <summary>
        /// Only unsaved units (Id null) count toward the next number, which is their highest
        /// Counter plus one, or 1 if there are none. Example: unsaved counters 1 and 3 give 4, so
        /// the identifier is "PAL0004", or "SSCC00000004" for Outgoing.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPackDocumentLineAllocation))]
        public void PackDocumentLineAllocation()
        {
            if (SelectedDocumentLineAllocation == null) return;

            // Repeats the CanPack check, but shows a message when it blocks.
            if (SelectedDocumentLineAllocation.DestinationHandlingUnit != null)
            {
                _messageDialogManager.Show(
                    "Já paletizado",
                    "Erro Validação",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);

                return;
            }

            int counter = HandlingUnits.Where(hu => hu.Id == null).Select(hu => (int?)hu.Counter).Max().GetValueOrDefault() + 1;

            string code = _operationType == OperationType.Outgoing ? "SSCC" : "PAL";
            string format = _operationType == OperationType.Outgoing ? "D8" : "D4";

            var handlingUnit = new HandlingUnit
            {
                HandlingUnitTypeId = _palletHandlingUnitType.Id,
                Counter = counter,
                HandlingUnitIdentifier = code + counter.ToString(format),
            };

            HandlingUnits.Add(handlingUnit);
            SelectedDocumentLineAllocation.DestinationHandlingUnit = handlingUnit;
            // The selection itself did not change, so the attribute-based notifications do not
            // fire and are raised by hand here.
            PackDocumentLineAllocationCommand.NotifyCanExecuteChanged();
            UnpackDocumentLineAllocationCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Package lines are never packed or unpacked. Otherwise packing needs a selected
        /// allocation with no destination yet.
        /// </summary>
        public bool CanPackDocumentLineAllocation()
        {
            if (_documentLine.DocumentLineType == DocumentLineType.Package) return false;
            if (SelectedDocumentLineAllocation == null) return false;
            if (SelectedDocumentLineAllocation.DestinationHandlingUnit != null) return false;
            return true;
        }

        /// <summary>
        /// Only the link is cleared; the handling unit stays in HandlingUnits.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUnpackDocumentLineAllocation))]
        public void UnpackDocumentLineAllocation()
        {
            if (SelectedDocumentLineAllocation == null) return;

            SelectedDocumentLineAllocation.DestinationHandlingUnit = null;
            PackDocumentLineAllocationCommand.NotifyCanExecuteChanged();
            UnpackDocumentLineAllocationCommand.NotifyCanExecuteChanged();
        }

        public bool CanUnpackDocumentLineAllocation()
        {
            if (_documentLine.DocumentLineType == DocumentLineType.Package) return false;
            if (SelectedDocumentLineAllocation == null) return false;
            if (SelectedDocumentLineAllocation.DestinationHandlingUnit == null) return false;
            return true;
        }

        /// <summary>
        /// After removal, the item now at the same index is selected, or the new last item if the
        /// removed one was last. Example: removing index 2 of 3 selects index 1, while removing
        /// index 0 selects what was the second item. An empty list clears the selection.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRemoveDocumentLineAllocation))]
        void RemoveDocumentLineAllocation()
        {
            if (SelectedDocumentLineAllocation == null) return;

            int index = DocumentLine.DocumentLineAllocations.IndexOf(SelectedDocumentLineAllocation);
            // A selection that is not in the list is ignored.
            if (index < 0) return;

            DocumentLine.DocumentLineAllocations.Remove(SelectedDocumentLineAllocation);

            if (DocumentLine.DocumentLineAllocations.Count > 0)
            {
                SelectedDocumentLineAllocation = DocumentLine.DocumentLineAllocations[Math.Min(index, DocumentLine.DocumentLineAllocations.Count - 1)];
            }
            else
            {
                SelectedDocumentLineAllocation = null;
            }
        }

        private bool CanRemoveDocumentLineAllocation()
        {
            return SelectedDocumentLineAllocation != null;
        }

        /// <summary>
        /// Allocations are checked in order and the first failure shows a single message. Quantity
        /// must be positive and a unit set. Lot-tracked products need a lot with a non-blank code.
        /// Raw egg products need a producer code and a lay date on the lot. An empty allocation
        /// list passes.
        /// </summary>
        protected bool Validate()
        {
            foreach (var documentLineAllocation in DocumentLine.DocumentLineAllocations)
            {
                if (documentLineAllocation.Quantity <= 0)
                {
                    _messageDialogManager.Show(
                        $"Linhas com Quantidade inválida ou vazia",
                        "Erro Validação",
                        MessageDialogButton.OK,
                        MessageDialogIcon.Error);
                    return false;
                }

                if (documentLineAllocation.UOM == null)
                {
                    _messageDialogManager.Show(
                        $"Linhas com Unidade inválida ou vazia",
                        "Erro Validação",
                        MessageDialogButton.OK,
                        MessageDialogIcon.Error);
                    return false;
                }

                if (documentLineAllocation.Product.StockTrackingType.Code == "lot")
                {
                    if (documentLineAllocation.Lot == null || string.IsNullOrWhiteSpace(documentLineAllocation.Lot.Code))
                    {
                        _messageDialogManager.Show(
                            $"Linhas com Lote inválido ou vazio",
                            "Erro Validação",
                            MessageDialogButton.OK,
                            MessageDialogIcon.Error);
                        return false;
                    }
                }

                if (documentLineAllocation.Product.ProductType.Code == "rawegg")
                {
                    if (string.IsNullOrWhiteSpace(documentLineAllocation.Lot!.EggProducerCode))
                    {
                        _messageDialogManager.Show(
                            $"Linhas com Código de Produtor inválido ou vazio",
                            "Erro Validação",
                            MessageDialogButton.OK,
                            MessageDialogIcon.Error);
                        return false;
                    }

                    if (documentLineAllocation.Lot!.LayDate == null)
                    {
                        _messageDialogManager.Show(
                            $"Linhas com Data de Postura inválida ou vazia",
                            "Erro Validação",
                            MessageDialogButton.OK,
                            MessageDialogIcon.Error);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Nothing is returned until Validate passes; the model is then turned back into an entity
        /// for the caller.
        /// </summary>
        [RelayCommand]
        void Save()
        {
            if (!Validate())
            {
                return;
            }

            var result = DocumentLine.GetEntity();
            RequestClose?.Invoke(true, result);
        }

        [RelayCommand]
        void Cancel()
        {
            RequestClose?.Invoke(false, null);
        }

        #endregion
    }
}
