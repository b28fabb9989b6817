/*
 * Backs a dialog that edits an existing shipping address or creates a new one. The constructor
 * starts an asynchronous initialisation that first loads the country list. It then wraps either
 * the given address or a new address of type Shipping in a CustomerAddressModel. Before wrapping,
 * it replaces the address's Country with the matching instance from Countries. Save is enabled
 * only while the model reports IsChanged; it validates the entity built from the model and returns
 * it through RequestClose. Cancel, or a failure during initialisation, returns false with null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using Shared.Client.Enums;
using Shared.Common.Models;
using Shared.Common.Validators;
using System.Collections.ObjectModel;

namespace Backoffice.UI.ViewModels
{
    public partial class CustomerShippingAddressDetailVM : ObservableObject
    {
        /// <summary>
        /// The flag is true only from Save, and only after validation passes; every other path
        /// sends false with null.
        /// </summary>
        public event Action<bool, CustomerAddress?>? RequestClose;

        private readonly ICountryService _countryService = ServiceLocator.GetRequiredService<ICountryService>();
        private readonly ILogger<CustomerShippingAddressDetailVM> _logger = ServiceLocator.GetRequiredService<ILogger<CustomerShippingAddressDetailVM>>();
        private readonly IMessageDialogManager _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        private readonly IUIThreadHelper _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

        private readonly CustomerAddressValidator _customerShippingAddressValidator = new();

        [ObservableProperty]
        private CustomerAddressModel customerAddressModel = new();

        [ObservableProperty]
        public ObservableCollection<Country> countries = new();

        public CustomerShippingAddressDetailVM(CustomerAddress? customerShippingAddress = null)
        {
            // Not awaited; failures are handled inside InitializeAsync, which logs them, shows a
            // dialog and requests close.
            _ = InitializeAsync(customerShippingAddress);
        }

        private async Task InitializeAsync(CustomerAddress? customerAddress)
        {
            try
            {
                // Countries has to be loaded first, because LoadCustomerAddress looks the
                // address's country up in that list.
                await RefreshDataAsync();

                if (customerAddress == null)
                {
                    PrepareNewCustomerAddress();
                    return;
                }

                LoadCustomerAddress(customerAddress);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing CustomerShippingAddressDetailVM");
                _messageDialogManager.Show("Erro ao carregar Morada de Entrega", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
                RequestClose?.Invoke(false, null);
            }
        }

        public async Task RefreshDataAsync()
        {
            // Currently awaits only the country refresh.
            await Task.WhenAll(RefreshCountriesAsync());
        }

        private async Task RefreshCountriesAsync()
        {
            var countriesData = await _countryService.GetAllAsync();

            // Garantir que a atualização ocorre sempre na thread principal
            _uiThreadHelper.RunOnUIThread(() =>
            {
                Countries.Clear();

                foreach (var country in countriesData)
                    Countries.Add(country);
            });
        }



                private void PrepareNewCustomerAddress()
        {
            // Only the type code is set; every other field keeps its default, so the user fills
            // them in the dialog.
            var customerAddress = new CustomerAddress 
            { 
                CustomerAddressTypeCode = Shared.Data.Enums.CustomerAddressTypeCode.Shipping 
            };
        
            LoadCustomerAddress(customerAddress);
        }
        
        private void LoadCustomerAddress(CustomerAddress customerShippingAddress)
        {
            // The country Id is taken from Country if present, otherwise from CountryId. An
            // address with CountryId 5 and no Country gets the Countries entry whose Id is 5; with
            // no match, Country becomes null. This modifies the passed-in entity.
            customerShippingAddress.Country = Countries.FirstOrDefault(c => c.Id == (customerShippingAddress.Country?.Id ?? customerShippingAddress.CountryId));
            CustomerAddressModel = new CustomerAddressModel(customerShippingAddress);
            // Reset after construction so Save starts disabled until the user changes something.
            CustomerAddressModel.IsChanged = false;
            CustomerAddressModel.PropertyChanged += CustomerAddressModel_PropertyChanged;
        }
        private void CustomerAddressModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CustomerAddressModel.IsChanged))
            {
                // Only IsChanged changes make the command re-query CanSave; other edits do not.
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        protected bool Validate(CustomerAddress customerShippingAddress)
        {
            var result = _customerShippingAddressValidator.Validate(customerShippingAddress);
            
            if (!result.IsValid)
            {
                // The validator's Reason is shown and false is returned, so Save leaves the dialog
                // open for correction.
                _messageDialogManager.Show(result.Reason, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        private void Save()
        {
            // Validation runs on the entity built from the model, not on the model itself.
            var entity = CustomerAddressModel.GetEntity();

            if (!Validate(entity))
                return;

            RequestClose?.Invoke(true, entity);
        }
        
        private bool CanSave() => CustomerAddressModel.IsChanged;
                
        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(false, null);
        }
    }
}
