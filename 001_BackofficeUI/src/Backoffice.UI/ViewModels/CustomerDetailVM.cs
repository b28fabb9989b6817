/*
 * View model for a customer detail window. It fetches the country list, then either loads an
 * existing customer or prepares a blank one, and exposes the record as a CustomerModel. Generated
 * relay commands drive save, delete, duplicate, record navigation, the VIES VAT lookup and
 * shipping-address editing. Every replacement of CustomerModel passes through
 * OnCustomerModelChanged, which moves the PropertyChanged subscription and disposes the old model,
 * so SaveCommand's enabled state follows the current model's IsChanged. Closing is signalled only
 * through the RequestClose event.
 */
using Backoffice.Services;
using Backoffice.UI.Views;
using Backoffice.UI.Views.Dialogs;
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Backoffice.UI.ViewModels
{
    public partial class CustomerDetailVM : ObservableObject
    {
        /// <summary>
        /// All services are resolved once, in the constructor, through ServiceLocator rather than
        /// passed in as parameters.
        /// </summary>
        private readonly ICustomerService _customerService;
        private readonly ICountryService _countryService;
        private readonly Microsoft.Extensions.Logging.ILogger<CustomerDetailVM> _logger;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IToastManager _toastManager;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly VIESService _viesService;

        /// <summary>
        /// One validator instance is reused by ValidateInputs on every save.
        /// </summary>
        private readonly CustomerValidator _customerValidator = new CustomerValidator();

        /// <summary>
        /// PrepareNewCustomer and LoadCustomerAsync look up Country instances in this list, so it
        /// must be filled before either of them runs.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<Country> countries = new ObservableCollection<Country>();

        /// <summary>
        /// Replacing the model re-evaluates Delete and Duplicate, which depend on Id, and Save.
        /// Edits inside the same model reach SaveCommand only through
        /// CustomerModel_PropertyChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(DuplicateCommand), nameof(SaveCommand))]
        private CustomerModel customerModel = new CustomerModel();

        /// <summary>
        /// Edit and Remove are enabled only while a row is selected. RemoveCustomerShippingAddress
        /// clears the selection, which disables both again.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditCustomerShippingAddressCommand), nameof(RemoveCustomerShippingAddressCommand))]
        private CustomerAddressModel selectedCustomerShippingAddress;

        public CustomerDetailVM(Guid? customerId = null)
        {
            _customerService = ServiceLocator.GetRequiredService<ICustomerService>();
            _countryService = ServiceLocator.GetRequiredService<ICountryService>();
            _logger = ServiceLocator.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CustomerDetailVM>>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _viesService = ServiceLocator.GetRequiredService<VIESService>();

            // The task is not awaited, so the constructor returns before any data is loaded. Any
            // failure is handled inside InitializeAsync, because nothing observes this Task.
            InitializeAsync(customerId);
        }

        private async Task InitializeAsync(Guid? customerId)
        {
            try
            {
                // Countries is loaded first, because the default country "PT" for a new customer
                // and the Country rebinding in LoadCustomerAsync both search that list.
                await RefreshDataAsync();

                if (customerId == null)
                {
                    PrepareNewCustomer();
                    return;
                }

                await LoadCustomerAsync(customerId.Value);
            }
            catch (Exception ex)
            {
                // Any failure, including a customer id that is not found, is logged and shown, and
                // then the window is asked to close.
                _logger.LogError(ex, "Erro ao carregar cliente");
                _messageDialogManager.Show($"Erro ao carregar cliente: {ex.Message}", "Erro", MessageDialogButton.Ok, MessageDialogIcon.Error);
                RequestClose?.Invoke();
            }
        }

        /// <summary>
        /// Only countries are loaded here. Another loader would be started next to countriesTask
        /// and added to the WhenAll call so that the loaders run concurrently.
        /// </summary>
        private async Task RefreshDataAsync()
        {
            // Start all tasks concurrently
            var countriesTask = RefreshCountriesAsync();

            // Wait for all tasks to complete
            await Task.WhenAll(countriesTask);
        }

        /// <summary>
        /// The service call is awaited off the UI thread. The bound ObservableCollection is then
        /// cleared and refilled on the UI thread.
        /// </summary>
        private async Task RefreshCountriesAsync()
        {
            // Fetch data in background
            var countries = await _countryService.GetAllAsync();

            // Populate data on UI thread
            _uiThreadHelper.RunOnUIThread(() =>
            {
                Countries.Clear();
                foreach (var country in countries)
                {
                    Countries.Add(country);
                }
            });
        }

        /// <summary>
        /// A new customer starts active with the "PT" country. If that country is not in Countries,
        /// Country is null, and then VatCheckVies returns at once and new shipping addresses get no
        /// country.
        /// </summary>
        private void PrepareNewCustomer()
        {
            var customer = new Customer()
            {
                Country = Countries.FirstOrDefault(x => x.Iso2 == "PT"),
                Active = true
            };

            // The new model has no Id, so Duplicate and Delete become disabled, and the previous
            // model is disposed in OnCustomerModelChanged.
            CustomerModel = new CustomerModel(customer);
        }

        /// <summary>
        /// Builds a copy from the current entity that counts as unsaved: the Id is cleared, so Save
        /// treats it as a create. Code and VatNumber are blanked, and the name gets a suffix, for
        /// example "Acme" becomes "Acme (copia)".
        /// </summary>
        private void DuplicateCustomer()
        {
            var customer = CustomerModel.GetEntity();

            customer.Id = null;
            customer.Name += " (copia)";
            customer.Code = string.Empty;
            customer.VatNumber = string.Empty;

            // A null address list is treated as empty. Each address Id is cleared so the addresses
            // are saved as new rows with the copy.
            foreach (var address in customer.CustomerAddresses ?? [])
                address.Id = null;

            CustomerModel = new CustomerModel(customer);
        }

        private async Task LoadCustomerAsync(Guid customerId)
        {
            // Loads the customer's Country, its addresses, and each address's Country in one call.
            // The paths are built with nameof so that they follow property renames.
            var includes = new[] { nameof(Customer.Country), nameof(Customer.CustomerAddresses), nameof(Customer.CustomerAddresses) + "." + nameof(CustomerAddress.Country) };
            // A missing customer becomes an exception. InitializeAsync turns it into an error
            // dialog and a close, and Save shows it in its error dialog.
            var customer = await _customerService.FindByIdAsync(customerId, includes)
                ?? throw new Exception("Cliente não encontrado");
            // Replaces the loaded Country with the matching object from Countries, matched by
            // CountryId, so the model holds a list item. If nothing matches, Country becomes null.
            customer.Country = Countries.FirstOrDefault(c => c.Id == customer.CountryId);

            CustomerModel = new CustomerModel(customer);
        }

        /// <summary>
        /// The old model is unsubscribed before it is disposed, so it can no longer toggle
        /// SaveCommand. Only the new model is then subscribed.
        /// </summary>
        partial void OnCustomerModelChanged(CustomerModel? oldValue, CustomerModel newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= CustomerModel_PropertyChanged;
                oldValue.Dispose();
            }

            if (newValue != null)
                newValue.PropertyChanged += CustomerModel_PropertyChanged;
        }

        /// <summary>
        /// Only IsChanged changes matter here. Every other property change is ignored.
        /// </summary>
        private void CustomerModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CustomerModel.IsChanged))
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        [RelayCommand]
        private async Task VatCheckVies()
        {
            if (CustomerModel.Country == null)
                return;

            // Lookup order: a null response means the call failed, a Name of "---" is reported as
            // an invalid number, and a blank Name means VIES has no data. Only a usable name opens
            // the confirmation dialog.
            var checkVatResponse = await _viesService.TryCheckVatAsync(CustomerModel.Country.Iso2, CustomerModel.VatNumber, 5);

            if (checkVatResponse == null)
            {
                _messageDialogManager.Show("Ocurreu um erro ao tentar obter os dados", "Erro VIES", MessageDialogButton.Ok, MessageDialogIcon.Error);
                return;
            }

            if (checkVatResponse.Name == "---")
            {
                _messageDialogManager.Show("Contribuinte inválido", "Dados VIES", MessageDialogButton.Ok, MessageDialogIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(checkVatResponse.Name))
            {
                _messageDialogManager.Show("Dados não disponíveis no VIES", "Dados VIES", MessageDialogButton.Ok, MessageDialogIcon.Warning);
                return;
            }

            var viesDialog = new ViesConfirmationDialog(checkVatResponse.VatNumber, checkVatResponse.Name, $"{checkVatResponse.Address}{Environment.NewLine}{checkVatResponse.City}{Environment.NewLine}{checkVatResponse.PostalCode}");
            var viesResult = viesDialog.ShowDialog();
            // ShowDialog returns bool?, and both null and false count as cancel. Only a confirmed
            // dialog overwrites Name and the fiscal address.
            if (viesResult == null || viesResult == false)
                return;

            CustomerModel.Name = checkVatResponse.Name;

            CustomerModel.FiscalAddress.Address = checkVatResponse.Address;
            CustomerModel.FiscalAddress.City = checkVatResponse.City;
            CustomerModel.FiscalAddress.PostalCode = checkVatResponse.PostalCode;
        }

        /// <summary>
        /// Returns the edited address only when the dialog returned true and set Result. In every
        /// other case it returns null, which each caller treats as a cancel.
        /// </summary>
        protected CustomerAddress? ShowCustomerShippingAddressDetailDialog(CustomerAddress? customerShippingAddress = null)
        {
            var customerShippingAddressDetailDialog = new CustomerShippingAddressDetailDialog(customerShippingAddress);
            var dialogResult = customerShippingAddressDetailDialog.ShowDialog();

            if (dialogResult == null || dialogResult == false || customerShippingAddressDetailDialog.Result == null)
                return null;

            return customerShippingAddressDetailDialog.Result;
        }

        /// <summary>CustomerShippingAddressGrid Commands.</summary>
        [RelayCommand]
        protected void AddCustomerShippingAddress()
        {
            // The new address is prefilled as a shipping address with the customer's current
            // country.
            var customerShippingAddress = ShowCustomerShippingAddressDetailDialog(
                new CustomerAddress()
                {
                    CustomerAddressTypeCode = CustomerAddressTypeCode.ShippingAddress,
                    Country = CustomerModel.Country
                });

            if (customerShippingAddress == null)
                return;

            CustomerModel.CustomerAddresses.Add(new CustomerAddressModel(customerShippingAddress));
        }

        [RelayCommand]
        protected void CustomerShippingAddressGridDoubleClick()
        {
            // Calls the method directly, so CanExecute is bypassed. The null check in
            // EditCustomerShippingAddress is what handles a double-click with no selection.
            EditCustomerShippingAddress();
        }

        [RelayCommand(CanExecute = nameof(CanEditCustomerShippingAddress))]
        protected void EditCustomerShippingAddress()
        {
            if (SelectedCustomerShippingAddress == null)
                return;

            // The dialog works on a GetClone copy of the entity. The list entry is replaced only
            // after the dialog is confirmed.
            var customerShippingAddress = ShowCustomerShippingAddressDetailDialog(SelectedCustomerShippingAddress.GetEntity().GetClone());
            if (customerShippingAddress == null)
                return;

            // The edited address goes back at the same position, wrapped in a new model. If the
            // selected model is no longer in the list, IndexOf gives -1 and the edit is dropped.
            var index = CustomerModel.CustomerAddresses.IndexOf(SelectedCustomerShippingAddress);
            if (index != -1)
                CustomerModel.CustomerAddresses[index] = new CustomerAddressModel(customerShippingAddress);
        }

        protected bool CanEditCustomerShippingAddress()
        {
            if (SelectedCustomerShippingAddress == null)
                return false;

            return true;
        }

        [RelayCommand(CanExecute = nameof(CanRemoveCustomerShippingAddress))]
        protected void RemoveCustomerShippingAddress()
        {
            if (SelectedCustomerShippingAddress == null)
                return;

            CustomerModel.CustomerAddresses.Remove(SelectedCustomerShippingAddress);
            // Clearing the selection disables Edit and Remove through NotifyCanExecuteChangedFor.
            SelectedCustomerShippingAddress = null;
        }

        protected bool CanRemoveCustomerShippingAddress()
        {
            if (SelectedCustomerShippingAddress == null)
                return false;

            return true;
        }

        protected bool ValidateInputs(Customer customer)
        {
            // On failure the validator's Reason is shown as it stands, and the save stops before
            // any database call.
            var validResult = _customerValidator.Validate(customer);
            if (!validResult.IsValid)
            {
                _messageDialogManager.Show($"{validResult.Reason}", "Erro Validação", MessageDialogButton.Ok, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        protected async Task<bool> ValidateDatabase(Customer customer)
        {
            // ensure unique
            var existingCustomer = await _customerService.FindByCodeAsync(customer.Code);
            // A match on the code conflicts only when it is a different record. For a new customer
            // the Id is null, so any stored customer with that code blocks the save, while
            // re-saving a record against its own code passes.
            if (existingCustomer != null && existingCustomer.Id != customer.Id)
            {
                _messageDialogManager.Show("Código já existe", "Erro Validação", MessageDialogButton.Ok, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>Save Command.</summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save()
        {
            // lets perform a model entity get and work with that entity to not affect the model
            var entity = CustomerModel.GetEntity();

            // Validate inputs
            if (!ValidateInputs(entity))
                return;

            // The message is chosen before saving, because after SaveAsync the entity always has
            // an Id.
            string message = entity.Id == null ? "Registo Criado!" : "Registo Atualizado!";
            // Database validation, the save, and the reload share one handler. Input validation
            // happens above, outside this try.
            try
            {
                // Validate DB
                if (!await ValidateDatabase(entity))
                    return;

                // Save Customer
                entity = await _customerService.SaveAsync(entity);

                // refresh current customer id
                await LoadCustomerAsync(entity.Id.Value);

                // success
                _toastManager.Show(message, "Successo", "WindowArea");
            }
            catch (Exception ex)
            {
                // Walks the InnerException chain and writes one line per message. An exception
                // wrapping a database error, for example, gives two lines.
                StringBuilder errorMessage = new StringBuilder();
                while (ex != null)
                {
                    errorMessage.AppendLine(ex.Message);
                    ex = ex.InnerException;
                }

                _messageDialogManager.Show($"Erro: {errorMessage}", "Erro", MessageDialogButton.Ok, MessageDialogIcon.Error);
            }
        }

        private bool CanSave()
        {
            // each time property changes the call revalidates this condition
            return CustomerModel.IsChanged;
        }

        /// <summary>Cancel Command.</summary>
        [RelayCommand]
        public void Cancel()
        {
            // Raises RequestClose without checking for unsaved changes.
            RequestClose?.Invoke();
        }

        /// <summary>New Command.</summary>
        [RelayCommand]
        private void New()
        {
            // Replaces the current record, and any unsaved edits to it, without asking.
            PrepareNewCustomer();
        }

        /// <summary>Duplicate Command.</summary>
        [RelayCommand(CanExecute = nameof(CanDuplicate))]
        private void Duplicate()
        {
            DuplicateCustomer();
        }

        /// <summary>
        /// Duplicating and deleting both need a stored record, which means a model with an Id.
        /// </summary>
        protected bool CanDuplicate() => CustomerModel.Id.HasValue;

        /// <summary>Delete Command.</summary>
        [RelayCommand(CanExecute = nameof(CanDelete))]
        private async Task Delete()
        {
            // Only an Ok answer continues. Cancel or closing the dialog leaves the record
            // untouched.
            if (_messageDialogManager.Show("Tem a certeza que quer apagar este cliente?", "Confirmação", MessageDialogButton.OkCancel, MessageDialogIcon.Question) != MessageDialogResult.Ok)
                return;

            try
            {
                // After a successful delete, a blank new customer replaces the deleted one. On
                // failure the deleted-record view stays as it was.
                await _customerService.DeleteAsync(CustomerModel.GetEntity());

                // new
                PrepareNewCustomer();
            }
            catch (Exception ex)
            {
                _messageDialogManager.Show($"Erro ao apagar cliente: {ex.Message}", "Apagar Cliente", MessageDialogButton.Ok, MessageDialogIcon.Error);
            }
        }

        protected bool CanDelete() => CustomerModel.Id.HasValue;

        /// <summary>First Command.</summary>

        [RelayCommand]
        private async Task First()
        {
            // Nothing is reloaded when there is no first record or it is already shown. Any reload
            // discards unsaved edits.
            var first = await _customerService.GetFirstAsync();
            if (first == null || first.Id == CustomerModel.Id)
                return;

            await LoadCustomerAsync(first.Id.Value);
        }

        /// <summary>Next Command.</summary>
        [RelayCommand]
        private async Task Next()
        {
            // An unsaved customer has no position in the sequence, so Next and Previous do nothing
            // for it.
            if (CustomerModel.Id == null)
                return;

            var next = await _customerService.GetNextAsync(CustomerModel.Id.Value);
            if (next == null || next.Id == CustomerModel.Id)
                return;

            await LoadCustomerAsync(next.Id.Value);
        }

        /// <summary>Previous Command.</summary>
        [RelayCommand]
        private async Task Previous()
        {
            if (CustomerModel.Id == null)
                return;

            var previous = await _customerService.GetPreviousAsync(CustomerModel.Id.Value);
            if (previous == null || previous.Id == CustomerModel.Id)
                return;

            await LoadCustomerAsync(previous.Id.Value);
        }

        /// <summary>Last Command.</summary>
        [RelayCommand]
        private async Task Last()
        {
            var last = await _customerService.GetLastAsync();
            if (last == null || last.Id == CustomerModel.Id)
                return;

            await LoadCustomerAsync(last.Id.Value);
        }

        /// <summary>
        /// Raised by Cancel and by a failed initialization. If nothing is subscribed, nothing
        /// closes.
        /// </summary>
        public event Action? RequestClose;
    }
}
