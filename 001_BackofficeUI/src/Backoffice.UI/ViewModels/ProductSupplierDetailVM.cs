/*
 * Drives the dialog that adds or edits a supplier link for a product and returns the entity
 * through RequestClose. The constructor resolves services, keeps the product and starts
 * InitializeAsync. InitializeAsync loads every UOM and then either creates an empty model or
 * builds one from the given link. Each time the model is replaced, the previous one is detached
 * and disposed and the new one is attached, so SaveCommand follows the current model's IsChanged
 * flag. Save checks the entity with ProductSupplierValidator before it closes with true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Backoffice.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System.Windows;

namespace Backoffice.UI.ViewModels
{
    public partial class ProductSupplierDetailVM : ObservableObject
    {
        public event Action<bool, ProductSupplier> RequestClose;

        [ObservableProperty]
        private List<UOM> uomOptions = [];

        /// <summary>
        /// Assigning a new model re-evaluates CanSave through this attribute; edits inside the
        /// model reach SaveCommand through ProductSupplierModel_PropertyChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private ProductSupplierModel productSupplierModel = new();

        /// <summary>
        /// Unit cache filled by RefreshAllUOMs during initialization.
        /// </summary>
        List<UOM> _allUoms = [];

        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IUOMService _uomService;
        private readonly ProductSupplierValidator _productSupplierValidator = new();
        private Product _product;

        public ProductSupplierDetailVM(Product product, ProductSupplier productSupplier = null)
        {
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _uomService = ServiceLocator.GetRequiredService<IUOMService>();

            _product = product;

            // Not awaited; any failure is shown and the dialog is closed from the catch in
            // InitializeAsync.
            InitializeAsync(productSupplier);
        }

        private async Task InitializeAsync(ProductSupplier productSupplier)
        {
            try
            {
                await RefreshDataAsync();
                if (productSupplier == null)
                {
                    PrepareNewProductSupplier();
                }
                else
                {
                    LoadProductSupplier(productSupplier);
                }
            }
            catch (Exception ex)
            {
                _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
                // Queued on the dispatcher because a failure before the first await runs inside
                // the constructor, before any listener can attach to RequestClose.
                Application.Current.Dispatcher.InvokeAsync(() => RequestClose?.Invoke(false, null));
            }
        }

        private async Task RefreshDataAsync()
        {
            await Task.WhenAll(RefreshAllUOMs());
        }

        private async Task RefreshAllUOMs()
        {
            _allUoms = await _uomService.GetAllAsync();
        }

        private void PrepareNewProductSupplier()
        {
            ProductSupplierModel = new ProductSupplierModel();
        }

        private void LoadProductSupplier(ProductSupplier productSupplier)
        {
            ProductSupplierModel = ProductSupplierModel.New(productSupplier);
        }

        /// <summary>
        /// Generated hook that runs only when the property is assigned, not for the field
        /// initializer, so the default model is never subscribed but is disposed once
        /// initialization replaces it. The handler is removed before Dispose, so the old model can
        /// no longer raise into this view model.
        /// </summary>
        partial void OnProductSupplierModelChanged(ProductSupplierModel oldValue, ProductSupplierModel newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= ProductSupplierModel_PropertyChanged;
                oldValue.Dispose();
            }
            if (newValue != null)
            {
                newValue.PropertyChanged += ProductSupplierModel_PropertyChanged;
            }
        }

        private void ProductSupplierModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsChanged is relevant, because CanSave reads nothing else.
            if (e.PropertyName == nameof(ProductSupplierModel.IsChanged))
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        [RelayCommand]
        protected void SupplierClear()
        {
            ProductSupplierModel.Supplier = null;
        }

        [RelayCommand]
        protected void SupplierSearch()
        {
            string[] includes = ["SupplierProductTypes"];
            var window = new SupplierSearchWindow(supplierFilter: null, includes: includes, isTradeItem: false);
            var dialogResult = window.ShowDialog();
            // A false or null dialog result keeps the current supplier.
            if (dialogResult.HasValue && dialogResult.Value)
            {
                ProductSupplierModel.Supplier = window.Result;
            }
        }

        /// <summary>
        /// On failure the validator's Reason is shown and false tells Save to keep the dialog open.
        /// </summary>
        protected bool Validate(ProductSupplier productSupplier)
        {
            var validationResult = _productSupplierValidator.Validate(productSupplier);
            if (!validationResult.IsValid)
            {
                _messageDialogManager.Show(validationResult.Reason, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        private void Save()
        {
            var productSupplier = ProductSupplierModel.GetEntity();
            if (!Validate(productSupplier)) return;

            RequestClose?.Invoke(true, productSupplier);
        }

        private bool CanSave()
        {
            // An unedited model, new or loaded, keeps Save disabled until it reports a change.
            return ProductSupplierModel.IsChanged;
        }

        [RelayCommand]
        private void Cancel()
        {
            // Closes with no entity, whatever the model holds.
            RequestClose?.Invoke(false, null);
        }
    }
}
