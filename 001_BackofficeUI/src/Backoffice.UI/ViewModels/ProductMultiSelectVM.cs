/*
 * Backs a dialog where the user picks several products, optionally narrowed by product type. The
 * constructor resolves its services, subscribes to entity change events so product types and
 * products reload when they change elsewhere, and starts an async load of types and then products.
 * Products are wrapped as selectable items in Items, and the collection's default view filters
 * them by the chosen type. Each filter change or IsSelected change recomputes the tri-state
 * select-all flag and the selection counts. Confirm and Cancel report the outcome through
 * RequestClose, and the owner calls UnregisterHandlers to detach the event handlers.
 */
using Shared.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace Backoffice.UI.ViewModels
{
    public partial class ProductMultiSelectVM : ObservableObject
    {
        private readonly IEntityEventStore _entityEventStore;
        private readonly ILogger<ProductMultiSelectVM> _logger;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IProductService _productService;
        private readonly IProductTypeService _productTypeService;
        private readonly IUIThreadHelper _uiThreadHelper;
        /// <summary>
        /// The handlers are kept in fields so that UnregisterHandlers can pass the same delegate
        /// instances it registered; a newly built lambda would be a different instance.
        /// </summary>
        private readonly Action<EntityChangedEvent<ProductType>> _productTypeChangedHandler;
        private readonly Action<EntityChangedEvent<Product>> _productChangedHandler;

        /// <summary>
        /// Invoked with true and the selected ids on confirm, and with false and null on cancel or
        /// when loading products fails.
        /// </summary>
        public Action<bool, List<Guid>?>? RequestClose;

        public ProductMultiSelectVM(List<Guid>? selectedProductIds = null)
        {
            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _logger = ServiceLocator.GetRequiredService<ILogger<ProductMultiSelectVM>>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _productService = ServiceLocator.GetRequiredService<IProductService>();
            _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            // The refresh is fire-and-forget; both refresh methods catch and report their own
            // exceptions.
            _productTypeChangedHandler = evt =>
            {
                _ = RefreshProductTypesAsync();
            };
            _productChangedHandler = evt =>
            {
                _ = RefreshItemsAsync();
            };
            _entityEventStore.RegisterHandler(_productTypeChangedHandler);
            _entityEventStore.RegisterHandler(_productChangedHandler);

            // Both subscriptions happen before the initial load starts, so the items that
            // RefreshItemsAsync adds get their IsSelected handler attached.
            PropertyChanged += ProductMultiSelectVM_PropertyChanged;
            Items.CollectionChanged += Items_CollectionChanged;

            // The passed ids only seed this first load; later event-driven reloads keep whatever
            // the user has currently selected.
            _ = RefreshDataAsync(selectedProductIds);
        }

        public ObservableCollection<Option<ProductType>> ProductTypeOptions { get; } = new();
        public ObservableCollection<SelectableItem<Product>> Items { get; } = new();

        [ObservableProperty]
        private Option<ProductType>? selectedProductTypeOption;

        /// <summary>
        /// Re-runs the view filter with the new type, then recomputes the select-all state and
        /// counts over the items that are now visible.
        /// </summary>
        partial void OnSelectedProductTypeOptionChanged(Option<ProductType>? oldValue, Option<ProductType>? newValue)
        {
            ItemsView.Refresh();
            UpdateSelectAllFilteredState();
            RaiseSelectionCountsChanged();
        }

        /// <summary>
        /// GetDefaultView hands back the same view for the same collection each time, so the filter
        /// set in RefreshItemsAsync stays in effect for every later use.
        /// </summary>
        private ICollectionView ItemsView =>
            CollectionViewSource.GetDefaultView(Items);

        // ------------------- Select-all backing -------------------

        private bool? _selectAllFiltered;

        /// <summary>Canonical null/true/false state for select-all over filtered items.</summary>
        public bool? SelectAllFiltered
        {
            get => _selectAllFiltered;
            set
            {
                // UpdateSelectAllFilteredState writes the field directly, so an equal value coming
                // back from the binding stops here and does not re-apply a selection.
                if (_selectAllFiltered == value)
                    return;

                _selectAllFiltered = value;
                OnPropertyChanged(nameof(SelectAllFiltered));

                // If set explicitly (checkbox click), apply to filtered items.
                if (value.HasValue)
                {
                    // Only true or false is applied to the visible items; null, the indeterminate
                    // state, is display only. The state is then recomputed, so with no visible
                    // items, setting true ends up as false.
                    var newState = value.Value;
                    foreach (var item in FilteredItems())
                        item.IsSelected = newState;

                    UpdateSelectAllFilteredState();
                    RaiseSelectionCountsChanged();
                }
            }
        }

        /// <summary>
        /// Lazy, so each enumeration walks the view again and reflects the current filter.
        /// </summary>
        private IEnumerable<SelectableItem<Product>> FilteredItems()
        {
            // ItemsView.Cast<object>() yields the view's source items in view order.
            foreach (var o in ItemsView.Cast<object>())
            {
                if (o is SelectableItem<Product> si)
                    yield return si;
            }
        }

        /// <summary>
        /// Confirm and ClearSelection can only run when HasAnySelectedItems is true, so each change
        /// notification for that property refreshes both commands.
        /// </summary>
        private void ProductMultiSelectVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HasAnySelectedItems))
            {
                ConfirmCommand.NotifyCanExecuteChanged();
                ClearSelectionCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// The casts assume that Items holds only SelectableItem&lt;Product&gt;.
        /// </summary>
        private void Items_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Re-subscribe IsSelected changes for newly added items
            if (e.OldItems != null)
            {
                foreach (SelectableItem<Product> item in e.OldItems)
                    item.PropertyChanged -= OnSelectableItemPropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (SelectableItem<Product> item in e.NewItems)
                    item.PropertyChanged += OnSelectableItemPropertyChanged;
            }

            OnPropertyChanged(nameof(HasAnySelectedItems));
            RaiseSelectionCountsChanged();
            UpdateSelectAllFilteredState();
        }

        private void OnSelectableItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            // Only IsSelected affects the counts and the select-all state; other property changes
            // on items are ignored.
            if (e.PropertyName == nameof(SelectableItem<Product>.IsSelected))
            {
                OnPropertyChanged(nameof(HasAnySelectedItems));
                RaiseSelectionCountsChanged();
                UpdateSelectAllFilteredState();
            }
        }

        /// <summary>
        /// Derives the checkbox state from the visible items. For example, with 5 visible and 2
        /// selected it is null, with 5 selected it is true, and with 0 selected or nothing visible
        /// it is false. It writes the field rather than the property so that no items get
        /// reselected.
        /// </summary>
        private void UpdateSelectAllFilteredState()
        {
            int total = FilteredItems().Count();
            if (total == 0)
            {
                _selectAllFiltered = false;
            }
            else
            {
                int cnt = SelectedFilteredCount;
                _selectAllFiltered = cnt == 0 ? false : (cnt == total ? true : (bool?)null);
            }

            OnPropertyChanged(nameof(SelectAllFiltered));
        }

        private void RaiseSelectionCountsChanged()
        {
            OnPropertyChanged(nameof(HasAnySelectedItems));
            OnPropertyChanged(nameof(SelectedTotalCount));
            OnPropertyChanged(nameof(SelectedFilteredCount));
            OnPropertyChanged(nameof(SelectedHiddenCount));
        }

        // ------------------- Helpers -------------------
        private List<Product> GetSelectedItems()
        {
            return Items.Where(i => i.IsSelected).Select(i => i.Item).ToList();
        }

        private async Task RefreshDataAsync(List<Guid>? selectedProductIds = null)
        {
            await RefreshProductTypesAsync();
            await RefreshItemsAsync(selectedProductIds);
        }

        private async Task RefreshProductTypesAsync()
        {
            try
            {
                var productTypes = await _productTypeService.GetAllAsync();

                // The collections are bound to the UI, so they are changed on the UI thread.
                _uiThreadHelper.RunOnUIThread(() =>
                {
                    // capture the selected product type *id* (stable across refresh)
                    var selectedId = SelectedProductTypeOption?.Item?.Id;

                    ProductTypeOptions.Clear();

                    // "All" option
                    ProductTypeOptions.Add(new Option<ProductType>(null, "Todos"));

                    foreach (var pt in productTypes)
                        ProductTypeOptions.Add(new Option<ProductType>(pt, pt.Name));

                    // When "All" was selected, or nothing was, selectedId is null and matches the
                    // "All" option, whose Item is null. If the previously chosen type no longer
                    // exists, the result is null and the filter then shows every product.
                    SelectedProductTypeOption = ProductTypeOptions.FirstOrDefault(pt => pt.Item?.Id == selectedId);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading product types");
                _messageDialogManager.ShowError($"Erro ao carregar tipos de produto: {ex.Message}", "Erro interno");
            }
        }

        private async Task RefreshItemsAsync(List<Guid>? selectedProductIds = null)
        {
            try
            {
                var selectedIds = new List<Guid>();
                if (selectedProductIds != null)
                {
                    // The initial ids from the constructor take priority over the current
                    // selection.
                    selectedIds = selectedProductIds;
                }
                else
                {
                    // Assumes that each loaded product has an Id.
                    selectedIds = GetSelectedItems().Select(i => i.Id!.Value).ToList();
                }

                var includes = new[] { nameof(Product.ProductType) };

                var products = await _productService.GetAllAsync(
                    filter: null,
                    includeProperties: includes
                );

                _uiThreadHelper.RunOnUIThread(() =>
                {
                    // Every Add raises CollectionChanged, which hooks the item and recomputes the
                    // counts.
                    Items.Clear();

                    foreach (var p in products)
                    {
                        var selectableItem = new SelectableItem<Product>(p, selectedIds.Contains(p.Id.Value));
                        Items.Add(selectableItem);
                    }

                    // DeferRefresh combines the sort reset and the filter change into a single
                    // view refresh when it is disposed.
                    using (ItemsView.DeferRefresh())
                    {
                        ItemsView.SortDescriptions.Clear();

                        // The filter reads SelectedProductTypeOption each time it is evaluated,
                        // which is why ItemsView.Refresh is enough after the type changes.
                        ItemsView.Filter = o =>
                        {
                            if (SelectedProductTypeOption?.Item?.Id == null)
                                return true;

                            if (o is not SelectableItem<Product> si)
                                return false;

                            return si.Item.ProductTypeId == SelectedProductTypeOption.Item.Id;
                        };
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading products");
                _messageDialogManager.ShowError($"Erro ao inicializar: {ex.Message}", "Erro interno");
                // A failed product load closes the dialog with a negative result.
                RequestClose?.Invoke(false, null);
            }
        }

        [RelayCommand]
        private void ToggleSelectAll()
        {
            // When every visible item is already selected, all of them are cleared; otherwise all
            // of them are selected. For example, 3 of 3 selected clears them all, while 2 of 3
            // selects all three. With nothing visible, All is true, so the loop does nothing.
            var filtered = FilteredItems();
            bool desired = true;

            if (filtered.All(it => it.IsSelected))
                desired = false;

            foreach (var it in filtered)
                it.IsSelected = desired;

            UpdateSelectAllFilteredState();
            RaiseSelectionCountsChanged();
        }

        [RelayCommand(CanExecute = nameof(CanClearSelection))]
        private void ClearSelection()
        {
            // Unlike select-all, this clears items that the filter hides as well.
            foreach (var item in Items)
                item.IsSelected = false;

            UpdateSelectAllFilteredState();
            RaiseSelectionCountsChanged();
        }

        public bool CanClearSelection()
        {
            return HasAnySelectedItems;
        }

        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke(false, null);
        }

        [RelayCommand(CanExecute = nameof(CanConfirm))]
        public void Confirm()
        {
            var selectedItems = GetSelectedItems();

            // Guards against an empty result even though CanConfirm already blocks it through the
            // command.
            if (selectedItems.Count == 0) return;

            var selectedIds = selectedItems.Select(i => i.Id!.Value).ToList();

            RequestClose?.Invoke(true, selectedIds);
        }

        public bool CanConfirm()
        {
            return HasAnySelectedItems;
        }

        public void UnregisterHandlers()
        {
            _entityEventStore.UnregisterHandler(_productTypeChangedHandler);
            _entityEventStore.UnregisterHandler(_productChangedHandler);
        }

        /// <summary>
        /// Each of these is recomputed on every read, so they have to be raised explicitly after a
        /// change. For example, 7 selected in total with 4 of them visible gives
        /// SelectedHiddenCount = 3.
        /// </summary>
        public bool HasAnySelectedItems => Items.Any(i => i.IsSelected);
        public int SelectedTotalCount => Items.Count(i => i.IsSelected);
        public int SelectedFilteredCount => FilteredItems().Count(i => i.IsSelected);
        public int SelectedHiddenCount => SelectedTotalCount - SelectedFilteredCount;
    }
}
