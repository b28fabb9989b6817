/*
 * Drives the dialog that adds or edits one product packaging line: the user picks a product
 * through a search window, unit choices are limited to the product's unit category, and the
 * finished entity goes back through RequestClose. The constructor resolves services and starts
 * InitializeAsync, which loads activity statuses, product types and every UOM before it builds the
 * model. The search filter and the unit lists read those caches, so they depend on that load
 * having finished. After loading, each change of the model's Product rebuilds UomOptions and
 * resets the UOM to the product's own unit. Save validates the entity built from the model and
 * closes with true, while Cancel or a failed load closes with false and null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Backoffice.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Client.Wpf.BackofficeWindows;
using Shared.Common.Models;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System.Windows;

namespace Backoffice.UI.ViewModels
{
    public partial class ProductPackagingLineDetailVM : ObservableObject
    {
        /// <summary>
        /// Listeners get true with the validated entity on save, or false with null on cancel or
        /// failed initialization.
        /// </summary>
        public event Action<bool, ProductPackagingLine> RequestClose;

        [ObservableProperty]
        private List<UOM> uomOptions = [];

        /// <summary>
        /// Depends on the model's nested Product, so the toolkit raises no change notice for it;
        /// InitializeAsync and the Product handler raise it by hand.
        /// </summary>
        public bool IsUOMEnabled => ProductPackagingLineModel.Product != null;

        [ObservableProperty]
        private ProductPackagingLineModel productPackagingLineModel = new();

        /// <summary>
        /// Lookup caches filled once by RefreshDataAsync; the product search filter and
        /// RefreshUOMOptions read them.
        /// </summary>
        List<ActivityStatus> _activityStatuses = [];
        List<ProductType> _productTypes = [];
        List<UOM> _allUoms = [];

        private readonly IActivityStatusService _activityStatusService;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IProductTypeService _productTypeService;
        private readonly IUOMService _uomService;
        /// <summary>
        /// Product ids the search must not offer, passed unchanged into ProductFilter.ExcludedIds.
        /// </summary>
        private readonly List<Guid> _excludedProductIds;

        public ProductPackagingLineDetailVM(List<Guid> excludedProductIds, ProductPackagingLine productPackagingLine = null)
        {
            _activityStatusService = ServiceLocator.GetRequiredService<IActivityStatusService>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
            _uomService = ServiceLocator.GetRequiredService<IUOMService>();

            _excludedProductIds = excludedProductIds;
            // Not awaited, so the constructor returns before data is loaded; errors are handled in
            // the catch inside InitializeAsync.
            InitializeAsync(productPackagingLine);
        }


        private async Task InitializeAsync(ProductPackagingLine productPackagingLine)
        {
            try
            {
                await RefreshDataAsync();
                if (productPackagingLine == null)
                {
                    ProductPackagingLineModel = new ProductPackagingLineModel();
                }
                else
                {
                    ProductPackagingLineModel = new ProductPackagingLineModel(productPackagingLine);
                    // Options are built first because the stored UOM is looked up among them, so a
                    // UOMId outside the product's category leaves UOM null.
                    RefreshUOMOptions();
                    ProductPackagingLineModel.UOM = UomOptions.FirstOrDefault(u => u.Id == productPackagingLine.UOMId);
                }

                // Subscribed only after the model is built and its UOM chosen, so setting Product
                // while building does not reset the stored unit.
                ProductPackagingLineModel.PropertyChanged += ProductPackagingLineModel_PropertyChanged;
                OnPropertyChanged(nameof(IsUOMEnabled));
            }
            catch (Exception ex)
            {
                _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
                // If the failure happens before the first await, this runs inside the constructor,
                // before any view can attach to RequestClose; queuing on the dispatcher raises it
                // later.
                Application.Current.Dispatcher.InvokeAsync(() => RequestClose?.Invoke(false, null));
            }
        }

        private void ProductPackagingLineModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProductPackagingLineModel.Product))
            {
                RefreshUOMOptions();
                // Clearing the product leaves empty options and a null UOM.
                ProductPackagingLineModel.UOM = UomOptions.FirstOrDefault(u => u.Id == ProductPackagingLineModel.Product?.UOMId);
                OnPropertyChanged(nameof(IsUOMEnabled));
            }
        }

        private async Task RefreshDataAsync()
        {
            _activityStatuses = await _activityStatusService.GetAllAsync();
            _productTypes = await _productTypeService.GetAllAsync();

            // Statuses and product types are fetched one after the other; this then awaits the
            // single UOM load.
            await Task.WhenAll(RefreshAllUOMs());
        }

        private async Task RefreshAllUOMs()
        {
            _allUoms = (await _uomService.GetAllAsync());
        }

        /// <summary>
        /// Example: if the product's UOM has CategoryId C, the options become every cached UOM
        /// whose CategoryId is C, the product's own unit included. No product, no UOMId, or a UOMId
        /// missing from the cache gives an empty list.
        /// </summary>
        private void RefreshUOMOptions()
        {
            if (ProductPackagingLineModel.Product == null || ProductPackagingLineModel.Product.UOMId == null)
            {
                UomOptions = [];
                return;
            }

            var productUOM = _allUoms.FirstOrDefault(u => u.Id == ProductPackagingLineModel.Product.UOMId);
            if (productUOM == null)
            {
                UomOptions = [];
                return;
            }

            UomOptions = _allUoms.Where(u => u.CategoryId == productUOM.CategoryId).ToList();
        }

        private Product ShowProductSearchWindow()
        {
            // First throws if no cached status has the active code, and nothing here catches it.
            var activeStatus = _activityStatuses.First(s => s.Code == ActivityStatus.ActiveCode);
            var allowedProductTypeCodes = new[] { "consumable", "packingmaterial" };
            // Types without an Id are dropped, so the Id.Value read below never meets null.
            var productTypes = _productTypes.Where(pt => pt.Id.HasValue && allowedProductTypeCodes.Contains(pt.Code)).ToList();
            var filter = new ProductFilter
            {
                ActivityStatusId = activeStatus.Id,
                ProductTypeIds = productTypes.Select(pt => pt.Id.Value).ToList(),
                ExcludedIds = _excludedProductIds
            };
            string[] includes = ["UOM"];
            var productSearchWindow = new ProductSearchWindow(filter, includes, null);
            var result = productSearchWindow.ShowDialog();

            // A cancelled dialog or an empty selection returns null, and ProductSearch then keeps
            // the current product.
            if (result == true && productSearchWindow.Result != null)
            {
                return productSearchWindow.Result;
            }
            return null;
        }

        [RelayCommand]
        private void ProductSearch()
        {
            Product product = ShowProductSearchWindow();
            if (product == null) return;

            ProductPackagingLineModel.Product = product;
        }

        [RelayCommand]
        private void ProductClear()
        {
            ProductPackagingLineModel.Product = null;
        }

        /// <summary>
        /// Checks run in the order product, quantity, unit, and only the first failure is shown.
        /// Quantity must be above zero, so 0 and negative values fail.
        /// </summary>
        protected bool Validate(ProductPackagingLine productPackagingLine)
        {
            if (productPackagingLine.Product == null)
            {
                _messageDialogManager.Show("Produto inválido ou vazio", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }
            if (productPackagingLine.Quantity <= 0)
            {
                _messageDialogManager.Show("Quantidade inválida ou vazia", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }
            if (productPackagingLine.UOM == null)
            {
                _messageDialogManager.Show("Unidade inválida ou vazia", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }
            return true;
        }

        [RelayCommand]
        private void Save()
        {
            // Validation runs on the entity built from the model, not on the model itself.
            var productPackagingLine = ProductPackagingLineModel.GetEntity();
            if (!Validate(productPackagingLine)) return;

            RequestClose?.Invoke(true, productPackagingLine);
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(false, null);
        }
    }
}
