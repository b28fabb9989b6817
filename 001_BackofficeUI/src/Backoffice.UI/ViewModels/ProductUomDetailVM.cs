/*
 * Drives a dialog for adding or editing one unit-of-measure entry for a given product.
 * Construction starts an unawaited load of all UOMs, after which a fresh or entity-based
 * ProductUomModel is assigned. Each assignment passes through OnProductUomModelChanged, which
 * moves the change subscription to the new model, disposes the old one and rebuilds UomOptions
 * from the cached list. Save and Cancel end the dialog through RequestClose, which carries the
 * built entity only on a successful save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System.Windows;

namespace Backoffice.UI.ViewModels
{
    public partial class ProductUomDetailVM : ObservableObject
    {
        private readonly ProductUomValidator _productUomValidator = new();
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IUOMService _uomService;
        private Product _product;
        private List<UOM> _allUoms = new();

        [ObservableProperty] private List<UOM> uomOptions = new();
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SaveCommand))] private ProductUomModel productUomModel = new();
        
        public event Action<bool, ProductUom?>? RequestClose;

        public ProductUomDetailVM(Product product, ProductUom? productUom = null)
        {
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _uomService = ServiceLocator.GetRequiredService<IUOMService>();

            _product = product;

            // Fire-and-forget: the constructor returns before the UOM list arrives, so UomOptions
            // stays empty until InitializeAsync assigns a model, and failures are handled inside
            // InitializeAsync rather than here.
            _ = InitializeAsync(productUom);
        }

        private async Task InitializeAsync(ProductUom? productUom)
        {
            try
            {
                await RefreshDataAsync();

                if (productUom == null)
                {
                    PrepareNewProductUom();
                }
                else
                {
                    LoadProductUom(productUom);
                }
            }
            catch (Exception ex)
            {
                _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
                // The close request is queued on the UI dispatcher, so a listener attached right
                // after construction still receives it when the load fails before the constructor
                // returns.
                Application.Current.Dispatcher.InvokeAsync(() => RequestClose?.Invoke(false, null));
            }
        }

        private async Task RefreshDataAsync()
        {
            await Task.WhenAll(
                RefreshAllUOMs());
        }

        private async Task RefreshAllUOMs()
        {
            _allUoms = await _uomService.GetAllAsync(null, false);
        }

        private void RefreshUOMOptions()
        {
            // Without a product UOM there is no category to filter by, so the list is emptied and
            // the current selection is left as it is.
            if (_product.UOM == null)
            {
                UomOptions = new List<UOM>();
                return;
            }

            // Assigning UOM below can change IsChanged, so the flag is captured here and restored
            // afterwards; rebuilding the list alone then never enables Save.
            bool wasChanged = ProductUomModel.IsChanged;
            var selectedUomId = ProductUomModel.UOM?.Id;

            UomOptions = _allUoms
                .Where(u => u.CategoryId != _product.UOM.CategoryId)
                .ToList();

            // The previous selection is matched by Id against the new list, so it survives only if
            // that UOM is still offered; otherwise it becomes null.
            ProductUomModel.UOM = selectedUomId == null ? null : UomOptions
                .FirstOrDefault(u => u.Id == selectedUomId);

            ProductUomModel.IsChanged = wasChanged;
        }

        private void PrepareNewProductUom()
        {
            ProductUomModel = new ProductUomModel();
        }

        private void LoadProductUom(ProductUom productUom)
        {
            ProductUomModel = ProductUomModel.New(productUom);
        }

        /// <summary>
        /// Keeps SaveCommand's enabled state in step with edits, since CanSave reads IsChanged.
        /// </summary>
        private void ProductUomModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProductUomModel.IsChanged))
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        protected bool Validate(ProductUom productUom)
        {
            var validation = _productUomValidator.Validate(productUom);
            
            if (!validation.IsValid)
            {
                _messageDialogManager.Show(validation.Reason, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        private void Save()
        {
            var entity = ProductUomModel.GetEntity();

            if (!Validate(entity))
            {
                return;
            }

            // Only an entity that passed validation is handed back, and the listener that owns the
            // dialog decides what to do with it.
            RequestClose?.Invoke(true, entity);
        }

        private bool CanSave()
        {
            return ProductUomModel.IsChanged;
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(false, null);
        }

        /// <summary>
        /// Runs on every assignment of ProductUomModel. The initial model from the field
        /// initializer never passes through here, so it has no subscription until InitializeAsync
        /// replaces it.
        /// </summary>
        partial void OnProductUomModelChanged(ProductUomModel? oldValue, ProductUomModel newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= ProductUomModel_PropertyChanged;
                // The replaced model is unsubscribed and then disposed, so each model assigned to
                // this view model is released when it is swapped out.
                oldValue?.Dispose();
            }

            if (newValue != null)
            {
                newValue.PropertyChanged += ProductUomModel_PropertyChanged;
            }

            RefreshUOMOptions();
        }
    }
}
