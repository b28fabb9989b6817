/*
 * Drives a supplier edit screen: it loads product types and countries, then either a blank
 * supplier or an existing one, and exposes commands to edit, VIES-check, save, duplicate, delete
 * and page through suppliers. The current record lives in SupplierModel, which is replaced
 * wholesale on each load, new or duplicate. The product-type checkboxes live apart from it in
 * SelectableProductTypes and are merged into the entity only at save time. Change tracking flows
 * from the model's IsChanged and from checkbox edits into Save's can-execute state. Failures
 * surface through message dialogs rather than exceptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using Shared.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Backoffice.UI.ViewModels
{
    public partial class SupplierDetailVM : ObservableObject
    {
        private readonly ICountryService _countryService;
        private readonly Microsoft.Extensions.Logging.ILogger<SupplierDetailVM> _logger;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IProductTypeService _productTypeService;
        private readonly ISupplierService _supplierService;
        private readonly IToastManager _toastManager;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly Backoffice.Services.VIESService _viesService;
        /// <summary>
        /// One validator instance is reused for every save; it checks the entity before any
        /// database lookup runs.
        /// </summary>
        private readonly SupplierValidator _supplierValidator = new();

        #region Observable Properties

        /// <summary>
        /// Replacing the model re-evaluates Delete, Duplicate and Save. Edits inside the same model
        /// do not raise this notification, so IsChanged is forwarded separately by
        /// SupplierModel_PropertyChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private SupplierModel supplierModel = new();
        
        [ObservableProperty]
        public ObservableCollection<Country> countries = new();

        /// <summary>
        /// Holds one checkbox entry per product type, all unselected after RefreshDataAsync.
        /// LoadSupplierAsync ticks the entries whose Id appears in the supplier's
        /// SupplierProductTypes.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<SelectableItem<ProductType>> selectableProductTypes = new();

        /// <summary>
        /// The grid row chosen for removal; when it is null, RemoveSupplierLayingHouse cannot
        /// execute.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RemoveSupplierLayingHouseCommand))]
        private SupplierLayingHouseModel? selectedSupplierLayingHouse;

        #endregion

        #region Events

        /// <summary>
        /// Raised by Cancel and when initialisation fails; the owning view is expected to close on
        /// it.
        /// </summary>
        public event Action? RequestClose;

        #endregion


        public SupplierDetailVM(Guid? supplierId = null)
        {
            _countryService = ServiceLocator.GetRequiredService<ICountryService>();
            _logger = ServiceLocator.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SupplierDetailVM>>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
            _supplierService = ServiceLocator.GetRequiredService<ISupplierService>();
            _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _viesService = ServiceLocator.GetRequiredService<Backoffice.Services.VIESService>();

            // Subscribed before InitializeAsync so that the items added by RefreshDataAsync get
            // their PropertyChanged handlers hooked. Without this ordering, checkbox edits would
            // not mark the model as changed.
            SelectableProductTypes.CollectionChanged += SelectableProductTypes_CollectionChanged;

            // Started without awaiting, so the constructor returns before any data is loaded.
            // InitializeAsync catches its own exceptions, because nothing else observes this task.
            _ = InitializeAsync(supplierId);
        }

        /// <summary>
        /// True when the entry with product type code "rawegg" is ticked. It is re-notified on
        /// collection changes and on IsSelected changes, since nothing else raises it.
        /// </summary>
        public bool SuppliesEggs =>
            SelectableProductTypes.Any(x => x.Item.Code == "rawegg" && x.IsSelected);


        /// <summary>
        /// Lookups must load first: PrepareNewSupplier picks its default country from Countries,
        /// and LoadSupplierAsync maps the supplier's country onto an instance taken from it. Any
        /// exception, including "not found", is logged and shown, and then the window is asked to
        /// close.
        /// </summary>
        private async Task InitializeAsync(Guid? supplierId)
        {
            try
            {
                await RefreshDataAsync();

                if (supplierId == null)
                {
                    PrepareNewSupplier();
                }
                else
                {
                    await LoadSupplierAsync((Guid)supplierId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar fornecedor");
                _messageDialogManager.Show($"Erro ao carregar fornecedor: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
                RequestClose?.Invoke();
            }
        }

        private async Task RefreshDataAsync()
        {

            // Clearing and re-adding fires CollectionChanged, which rewires the per-item handlers
            // and refreshes SuppliesEggs.
            var allProductTypes = await _productTypeService.GetAllAsync(null, false);
            SelectableProductTypes.Clear();
            foreach (var productType in allProductTypes)
            {
                SelectableProductTypes.Add(new SelectableItem<ProductType>(productType, false));
            }

            await Task.WhenAll(RefreshCountriesAsync());
        }

        private async Task RefreshCountriesAsync()
        {
            // Countries is a bound collection, so it is rebuilt on the UI thread. The current
            // selection is remembered by Id and re-pointed at the matching new instance, or set to
            // null when no instance matches.
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                Countries.Clear();
                var allCountries = await _countryService.GetAllAsync(null, false);
                var selectedCountryId = SupplierModel.Country?.Id;
                foreach (var country in allCountries)
                {
                    Countries.Add(country);
                }
                SupplierModel.Country = (selectedCountryId != null) ? Countries.FirstOrDefault(u => u.Id == selectedCountryId) : null;
            });
        }

        private void PrepareNewSupplier()
        {
            // A new supplier defaults to active, with the country whose Iso2 is "PT". First throws
            // if that country is missing from Countries; during startup, InitializeAsync catches
            // that.
            SupplierModel = new SupplierModel
            {
                Country = Countries.First(x => x.Iso2 == "PT"),
                Active = true
            };
            // Each unticked checkbox fires OnSelectableProductTypePropertyChanged, which sets
            // IsChanged on the new model.
            foreach (var item in SelectableProductTypes) item.IsSelected = false;
        }

        private void DuplicateSupplier()
        {
            // Works from the current entity and clears its identity fields: Id, Code, VAT number
            // and laying-house Ids. Saving the copy therefore inserts new rows and must pass the
            // code uniqueness check again. For example, a supplier named "Acme" becomes "Acme
            // (copia)". Product-type ticks are left as they are.
            var supplier = SupplierModel.GetEntity();
            supplier.Id = null;
            supplier.Name += " (copia)";
            supplier.Code = string.Empty;
            supplier.VatNumber = string.Empty;
            supplier.SupplierLayingHouses?.ForEach(h => h.Id = null);
            // Assigning the property disposes the previous model through OnSupplierModelChanged.
            SupplierModel = new SupplierModel(supplier);
        }

        private async Task LoadSupplierAsync(Guid supplierId)
        {
            var supplier = await _supplierService.FindByIdAsync(supplierId, SupplierUtil.Includes)
                ?? throw new Exception("Fornecedor não encontrado");

            // Ensure country is properly selected by using the loaded countries collection
            if (supplier.CountryId.HasValue)
            {
                // Swaps the loaded country for the instance held in Countries, so the model holds
                // an object from that list. If no Id matches, the country becomes null.
                supplier.Country = Countries.FirstOrDefault(c => c.Id == supplier.CountryId);
            }

            SupplierModel = new(supplier);

            // Product-type links with a null ProductTypeId are skipped; a supplier with no links
            // yields an empty set, which unticks every entry.
            var selectedProductTypeIds = supplier.SupplierProductTypes?
                .Select(spt => spt.ProductTypeId)
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .ToHashSet() ?? new HashSet<Guid>();

            foreach (var selectableProductType in SelectableProductTypes)
            {
                // Each assignment may raise PropertyChanged, and that marks the model changed.
                selectableProductType.IsSelected = selectedProductTypeIds.Contains(selectableProductType.Item.Id!.Value);
            }
            // Resets the flag after the checkbox sync above, so a freshly loaded record leaves
            // Save disabled.
            SupplierModel.IsChanged = false;
        }

        /// <summary>
        /// Unhooks and disposes the replaced model, so a model must not be used after SupplierModel
        /// moves to a new one. The Save can-execute listener moves to the new instance.
        /// </summary>
        partial void OnSupplierModelChanged(SupplierModel? oldValue, SupplierModel newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= SupplierModel_PropertyChanged;
                oldValue.Dispose();
            }

            if (newValue != null)
            {
                newValue.PropertyChanged += SupplierModel_PropertyChanged;
            }
        }

        private void SupplierModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SupplierModel.IsChanged))
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        private void SelectableProductTypes_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (SelectableItem<ProductType> item in e.OldItems)
                {
                    item.PropertyChanged -= OnSelectableProductTypePropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (SelectableItem<ProductType> item in e.NewItems)
                {
                    item.PropertyChanged += OnSelectableProductTypePropertyChanged;
                }
            }

            OnPropertyChanged(nameof(SuppliesEggs));
        }

        /// <summary>
        /// Every property change on a checkbox entry, not only IsSelected, marks the supplier as
        /// changed. SuppliesEggs is recomputed only when IsSelected changes.
        /// </summary>
        private void OnSelectableProductTypePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender == null) return;
            SupplierModel.IsChanged = true;
            if (e.PropertyName == nameof(SelectableItem<>.IsSelected))
            {
                OnPropertyChanged(nameof(SuppliesEggs));
            }
        }

        [RelayCommand]
        private async Task VatCheckVies()
        {
            // Without a country there is no country code to send, so the check does nothing.
            if (SupplierModel.Country == null) return;

            // A null response means the lookup failed. A name of "---" is reported as an invalid
            // taxpayer. A blank name means VIES has no data. Any other response is offered for
            // confirmation.
            var viesResponse = await _viesService.TryCheckVatAsync(SupplierModel.Country.Iso2, SupplierModel.VatNumber, 5);
            if (viesResponse == null)
            {
                _messageDialogManager.Show("Ocurreu um erro ao tentar obter os dados", "Erro VIES", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
            }
            else if (viesResponse.Name == "---")
            {
                _messageDialogManager.Show("Contribuinte inválido", "Dados VIES", MessageDialogButton.OK);
            }
            else if (string.IsNullOrWhiteSpace(viesResponse.Name))
            {
                _messageDialogManager.Show("Dados não disponíveis no VIES", "Dados VIES", MessageDialogButton.OK);
            }
            else
            {
                var dialog = new Views.Dialogs.ViesConfirmationDialog(viesResponse.VatNumber, viesResponse.Name, viesResponse.Address + Environment.NewLine + viesResponse.City + Environment.NewLine + viesResponse.PostalCode);
                // Fields are copied only when the user confirms the dialog. The VAT number typed
                // by the user is kept as is.
                if (dialog.ShowDialog() != true) return;
                SupplierModel.Name = viesResponse.Name;
                SupplierModel.Address = viesResponse.Address;
                SupplierModel.City = viesResponse.City;
                SupplierModel.PostalCode = viesResponse.PostalCode;
            }
        }

        [RelayCommand]
        private void AddSupplierLayingHouse()
        {
            // New rows start empty; rows left without an egg producer code are dropped at save
            // time.
            SupplierModel.SupplierLayingHouses.Add(new SupplierLayingHouseModel());
        }

        [RelayCommand(CanExecute = nameof(CanRemoveSupplierLayingHouse))]
        private void RemoveSupplierLayingHouse()
        {
            if (SelectedSupplierLayingHouse == null) return;
            SupplierModel.SupplierLayingHouses.Remove(SelectedSupplierLayingHouse);
        }

        private bool CanRemoveSupplierLayingHouse()
        {
            return !(SelectedSupplierLayingHouse == null);
        }

        /// <summary>
        /// Shows the validator's first reason in a dialog, and returns false so that Save stops
        /// before touching the database.
        /// </summary>
        protected bool Validate(Supplier supplier)
        {
            var result = _supplierValidator.Validate(supplier);
            if (!result.IsValid)
            {
                _messageDialogManager.Show(result.Reason, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
                return false;
            }
            return true;
        }

        protected async Task<bool> ValidateDatabase(Supplier supplier)
        {
            // A code clash counts only when the found supplier has a different Id. For a new
            // supplier, whose Id is null, any existing supplier with that code blocks the save.
            var foundSupplierByCode = await _supplierService.FindByCodeAsync(supplier.Code);
            if (foundSupplierByCode != null && foundSupplierByCode.Id != supplier.Id)
            {
                _messageDialogManager.Show("Código já existe", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
                return false;
            }
            return true;
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save()
        {
            var supplier = SupplierModel.GetEntity();
            // Laying-house rows with a blank EggProducerCode are dropped before validation and
            // saving.
            supplier.SupplierLayingHouses = supplier.SupplierLayingHouses?
                                                                .Where(slh => !string.IsNullOrWhiteSpace(slh.EggProducerCode))
                                                                .ToList();

            // The links are rebuilt from the ticked checkboxes. For a new supplier, SupplierId is
            // null at this point.
            supplier.SupplierProductTypes = SelectableProductTypes
                .Where(x => x.IsSelected)
                .Select(x => new SupplierProductType
                {
                    ProductTypeId = x.Item.Id,
                    SupplierId = supplier.Id
                })
                .ToList();

            if (!Validate(supplier)) return;

            // The message is chosen before saving, because afterwards the returned entity has an
            // Id in both cases.
            string message = (supplier.Id is null) ? "Registo Criado!" : "Registo Atualizado!";
            try
            {
                if (!await ValidateDatabase(supplier)) return;
                supplier = await _supplierService.SaveAsync(supplier);

                // Reloading replaces the model with the stored record and resets IsChanged, which
                // disables Save until the next edit.
                await LoadSupplierAsync(supplier.Id.Value);
                _toastManager.Show(message, "Successo", "WindowArea");
            }
            catch (Exception ex)
            {
                // Collects the message of every exception in the InnerException chain, one per
                // line. For example, an outer "A" wrapping an inner "B" is shown as "Erro: A", a
                // line break, then "B".
                var errorMessages = new System.Text.StringBuilder();
                while (ex != null)
                {
                    errorMessages.AppendLine(ex.Message);
                    ex = ex.InnerException;
                }

                _messageDialogManager.Show($"Erro: {errorMessages}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
            }
        }

        /// <summary>
        /// Delete and Duplicate need a persisted record (Id set); Save needs unsaved changes.
        /// </summary>
        private bool CanSave() => SupplierModel.IsChanged;
        private bool CanDelete() => SupplierModel.Id.HasValue;
        private bool CanDuplicate() => SupplierModel.Id.HasValue;

        [RelayCommand]
        public void Cancel() => RequestClose?.Invoke();

        [RelayCommand]
        private void New()
        {
            PrepareNewSupplier();
        }

        [RelayCommand(CanExecute = nameof(CanDuplicate))]
        private void Duplicate()
        {
            DuplicateSupplier();
        }

        [RelayCommand(CanExecute = nameof(CanDelete))]
        private async Task Delete()
        {
            // Deletion happens only after the user confirms with OK. Once it succeeds, the form
            // resets to a blank new supplier.
            if (_messageDialogManager.Show("Tem a certeza que quer apagar este fornecedor?", "Confirmação", MessageDialogButton.OKCancel, MessageDialogIcon.Question) == MessageDialogResult.OK)
            {
                try
                {
                    await _supplierService.DeleteAsync(SupplierModel.GetEntity());
                    PrepareNewSupplier();
                }
                catch (Exception ex)
                {
                    _messageDialogManager.Show($"Erro ao apagar fornecedor: {ex.Message}", "Apagar Fornecedor", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
                }
            }
        }

        [RelayCommand]
        private async Task First()
        {
            var supplier = await _supplierService.GetFirstAsync();
            // Reloading is skipped when the target is already displayed, which keeps the current
            // edits in place.
            if (supplier != null && supplier.Id != SupplierModel.Id)
            {
                await LoadSupplierAsync(supplier.Id.Value);
            }
        }

        [RelayCommand]
        private async Task Next()
        {
            // Relative navigation needs a saved record as its anchor, so it does nothing while a
            // new supplier is open.
            if (SupplierModel.Id is null) return;

            Supplier supplier = await _supplierService.GetNextAsync((Guid)SupplierModel.Id);
            if (supplier != null && supplier.Id != SupplierModel.Id)
            {
                await LoadSupplierAsync(supplier.Id.Value);
            }
        }

        [RelayCommand]
        private async Task Previous()
        {
            if (SupplierModel.Id is null) return;

            var supplier = await _supplierService.GetPreviousAsync((Guid)SupplierModel.Id);
            if (supplier != null && supplier.Id != SupplierModel.Id)
            {
                await LoadSupplierAsync(supplier.Id.Value);
            }
        }

        [RelayCommand]
        private async Task Last()
        {
            var supplier = await _supplierService.GetLastAsync();
            if (supplier != null && supplier.Id != SupplierModel.Id)
            {
                await LoadSupplierAsync(supplier.Id.Value);
            }
        }
    }
}
