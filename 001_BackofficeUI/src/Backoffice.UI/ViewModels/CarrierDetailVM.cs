/*
 * Loads, edits and saves a single carrier record for a detail view, with commands to create,
 * duplicate, delete and step through carriers. The constructor resolves its services from the
 * service locator and starts loading without awaiting it. Loading fills Countries first, then
 * either builds a blank carrier or loads the requested one. Every replacement of CarrierModel goes
 * through OnCarrierModelChanged, which moves the change subscription to the new model so Save
 * enables and disables as edits happen. Save validates locally and then against stored codes,
 * persists the carrier and reloads it, while the navigation commands load the first, next,
 * previous or last carrier.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common.Models;
using Backoffice.Services;
using Shared.Common.Validators;
using Shared.Data.ValueObjects;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using Backoffice.UI.Views.Dialogs;

namespace Backoffice.UI.ViewModels
{
    public partial class CarrierDetailVM : ObservableObject
    {
        private readonly ICarrierService _carrierService;
        private readonly ICountryService _countryService;
        private readonly ILogger<CarrierDetailVM> _logger;
        private readonly IMessageDialogManager _messageDialogManager;
        /// <summary>
        /// Created directly per instance rather than resolved from the locator.
        /// </summary>
        private readonly CarrierValidator _carrierValidator = new();
        private readonly IToastManager _toastManager;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly VIESService _viesService;

        /// <summary>
        /// Delete, Duplicate and Save all read this model, so replacing it re-evaluates their
        /// can-execute state; the generated setter also calls OnCarrierModelChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        public partial CarrierModel CarrierModel { get; set; } = new();

        /// <summary>
        /// RefreshCountriesAsync clears and refills this same instance rather than replacing it.
        /// </summary>
        [ObservableProperty]
        public partial ObservableCollection<Country> Countries { get; set; } = [];

        /// <summary>
        /// Filled once in the constructor and not refreshed afterwards.
        /// </summary>
        [ObservableProperty]
        public partial List<CarrierType> CarrierTypes { get; set; }

        /// <summary>
        /// Raised by Cancel and when the initial load fails.
        /// </summary>
        public event Action? RequestClose;

        /// <summary>
        /// A null carrierId opens the editor on a new, unsaved carrier.
        /// </summary>
        public CarrierDetailVM(Guid? carrierId = null)
        {
            _carrierService = ServiceLocator.GetRequiredService<ICarrierService>();
            _countryService = ServiceLocator.GetRequiredService<ICountryService>();
            _logger = ServiceLocator.GetRequiredService<ILogger<CarrierDetailVM>>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _viesService = ServiceLocator.GetRequiredService<VIESService>();

            CarrierTypes = CarrierType.List();
            // The task is not awaited, so the constructor returns before data arrives;
            // InitializeAsync catches its own exceptions.
            InitializeAsync(carrierId);
        }

        private async Task InitializeAsync(Guid? carrierId)
        {
            try
            {
                // Countries must be filled first, because PrepareNewCarrier and LoadCarrierAsync
                // both look up country objects in it.
                await RefreshDataAsync();

                if (carrierId == null)
                {
                    PrepareNewCarrier();
                    return;
                }

                await LoadCarrierAsync(carrierId.Value);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar transportadora");
                _messageDialogManager.Show(
                    "Erro ao carregar transportadora: " + ex.Message,
                    "Erro",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                // A carrier that cannot be loaded is not left open for editing; the error is shown
                // and then close is requested.
                RequestClose?.Invoke();
            }
        }

        /// <summary>
        /// WhenAll over a single task finishes when the country refresh finishes.
        /// </summary>
        private async Task RefreshDataAsync() => await Task.WhenAll(RefreshCountriesAsync());

        private async Task RefreshCountriesAsync()
        {
            var data = await _countryService.GetAllAsync();

            // The service call runs before the UI-thread switch; only the changes to the
            // collection run on the UI thread.
            _uiThreadHelper.RunOnUIThread(() =>
            {
                Countries.Clear();
                foreach (var item in data)
                {
                    Countries.Add(item);
                }
            });
        }

        private void PrepareNewCarrier()
        {
            // If no country with Iso2 "PT" is in the list, both country fields of the new carrier
            // stay null.
            var portugal = Countries.FirstOrDefault(x => x.Iso2 == "PT");
            var carrier = new Carrier
            {
                Country = portugal,
                AddressCountry = portugal,
                Active = true,
            };

            // Assigning here disposes the previous model through OnCarrierModelChanged.
            CarrierModel = new CarrierModel(carrier);
        }

        private void DuplicateCarrier()
        {
            var carrier = CarrierModel.GetEntity();
            // A null Id makes Save report "Registo Criado!", and Code and VatNumber are cleared.
            // For example, a carrier named "Norte" with code "N1" becomes "Norte (copia)" with an
            // empty code, so ValidateDatabase does not match it to the original.
            carrier.Id = null;
            carrier.Name = carrier.Name + " (copia)";
            carrier.Code = string.Empty;
            carrier.VatNumber = string.Empty;

            CarrierModel = new CarrierModel(carrier);
        }

        private async Task LoadCarrierAsync(Guid carrierId)
        {
            // The two navigation names ask the service to include both country references on the
            // carrier it returns.
            var carrier = await _carrierService.FindByIdAsync(carrierId, nameof(Carrier.AddressCountry), nameof(Carrier.Country));
            if (carrier == null)
            {
                // During initialization this is caught and closes the editor. Inside Save it is
                // caught by Save's handler, and in the navigation commands it propagates to the
                // command.
                throw new Exception("Transportadora não encontrado");
            }
            // Both countries are replaced by the matching instances from Countries, so the model
            // refers to the same objects the list holds. An id missing from the list leaves the
            // field null.
            carrier.Country = Countries.FirstOrDefault(c => c.Id == carrier.CountryId);
            carrier.AddressCountry = Countries.FirstOrDefault(c => c.Id == carrier.AddressCountryId);

            CarrierModel = new CarrierModel(carrier);
        }

        partial void OnCarrierModelChanged(CarrierModel? oldValue, CarrierModel newValue)
        {
            // The old model is unsubscribed and disposed so its property changes no longer reach
            // CarrierModel_PropertyChanged.
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= CarrierModel_PropertyChanged;
                oldValue.Dispose();
            }

            if (newValue != null)
            {
                newValue.PropertyChanged += CarrierModel_PropertyChanged;
            }
        }

        private void CarrierModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsChanged affects Save. Delete and Duplicate depend on Id, which is
            // re-evaluated when the whole model is replaced.
            if (e.PropertyName == nameof(CarrierModel.IsChanged))
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        [RelayCommand]
        private async Task VatCheckVies()
        {
            // The country's Iso2 code is needed for the lookup, so without a country the command
            // returns without any message.
            if (CarrierModel.Country == null)
            {
                return;
            }

            var result = await _viesService.TryCheckVatAsync(CarrierModel.Country.Iso2, CarrierModel.VatNumber, 5);
            // A null result is treated as a failed lookup.
            if (result == null)
            {
                _messageDialogManager.Show(
                    "Ocurreu um erro ao tentar obter os dados",
                    "Erro VIES",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                return;
            }

            // A name of "---" is reported as an invalid number. This is tested before the
            // blank-name case, which means no data was returned.
            if (result.Name == "---")
            {
                _messageDialogManager.Show(
                    "Contribuinte inválido",
                    "Dados VIES",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(result.Name))
            {
                _messageDialogManager.Show(
                    "Dados não disponíveis no VIES",
                    "Dados VIES",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Warning);
                return;
            }

            // The dialog shows address, city and postal code on separate lines. Only an explicit
            // true result copies them in, along with the name; VatNumber and Country are left as
            // entered.
            var viesConfirmationDialog = new ViesConfirmationDialog(result.VatNumber, result.Name, result.Address + Environment.NewLine + result.City + Environment.NewLine + result.PostalCode);
            if (viesConfirmationDialog.ShowDialog() != true)
            {
                return;
            }

            CarrierModel.Name = result.Name;
            CarrierModel.Address = result.Address;
            CarrierModel.City = result.City;
            CarrierModel.PostalCode = result.PostalCode;
        }

        protected bool ValidateInputs(Carrier carrier)
        {
            var validationResult = _carrierValidator.Validate(carrier);
            if (!validationResult.IsValid)
            {
                // Reason is assumed to be set whenever the result is invalid.
                _messageDialogManager.Show(
                    validationResult.Reason!,
                    "Erro Validação",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        protected async Task<bool> ValidateDatabase(Carrier carrier)
        {
            var exists = await _carrierService.FindByCodeAsync(carrier.Code);
            // A match with the same Id is this record being updated, so only another carrier with
            // the same code fails. For a new carrier the Id is null, so any match fails.
            if (exists != null && exists.Id != carrier.Id)
            {
                _messageDialogManager.Show(
                    "Código já existe",
                    "Erro Validação",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                return false;
            }
            return true;
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save()
        {
            var carrier = CarrierModel.GetEntity();

            if (!ValidateInputs(carrier))
            {
                return;
            }

            // Chosen before saving, because SaveAsync assigns the Id. A carrier with Id null gets
            // "Registo Criado!".
            var message = carrier.Id == null ? "Registo Criado!" : "Registo Atualizado!";

            try
            {
                if (!await ValidateDatabase(carrier))
                {
                    return;
                }

                carrier = await _carrierService.SaveAsync(carrier);
                // Reloads the saved carrier by the Id returned from SaveAsync, replacing the model
                // with the stored values.
                await LoadCarrierAsync(carrier.Id!.Value);
                _toastManager.Show(message, "Successo", "WindowArea");
            }
            catch (Exception ex)
            {
                // Walks the inner-exception chain and writes one message per line. For example, an
                // outer save error wrapping a database error yields two lines.
                StringBuilder sb = new StringBuilder();
                var current = ex;
                while (current != null)
                {
                    sb.AppendLine(current.Message);
                    current = current.InnerException;
                }
                _messageDialogManager.Show(
                    "Erro: " + sb.ToString(),
                    "Erro",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
            }
        }

        /// <summary>
        /// Save is enabled only while the current model reports changes.
        /// </summary>
        private bool CanSave() => CarrierModel.IsChanged;
        /// <summary>
        /// Delete and Duplicate need a stored carrier, which is one with an Id.
        /// </summary>
        protected bool CanDelete() => CarrierModel.Id.HasValue;
        protected bool CanDuplicate() => CarrierModel.Id.HasValue;

        [RelayCommand]
        public void Cancel() => RequestClose?.Invoke();

        [RelayCommand]
        private void New()
        {
            PrepareNewCarrier();
        }

        [RelayCommand(CanExecute = nameof(CanDuplicate))]
        private void Duplicate()
        {
            DuplicateCarrier();
        }

        [RelayCommand(CanExecute = nameof(CanDelete))]
        private async Task Delete()
        {
            // Any answer other than Yes cancels the delete.
            var result = _messageDialogManager.Show(
                "Tem a certeza que quer apagar esta transportadora?",
                "Confirmação",
                MessageDialogButton.YesNo,
                MessageDialogIcon.Question);
            if (result != MessageDialogResult.Yes)
            {
                return;
            }

            try
            {
                await _carrierService.DeleteAsync(CarrierModel.GetEntity());
                // After a successful delete the editor switches to a blank new carrier.
                PrepareNewCarrier();
            }
            catch (Exception e)
            {
                _messageDialogManager.Show(
                    "Erro ao apagar transportadora: " + e.Message,
                    "Apagar Transportadora",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
            }

        }

        [RelayCommand]
        private async Task First()
        {
            var current = await _carrierService.GetFirstAsync();
            // No reload happens when the first carrier is already shown or none exists.
            if (current == null || current.Id == CarrierModel.Id)
            {
                return;
            }

            await LoadCarrierAsync(current.Id!.Value);
        }

        [RelayCommand]
        private async Task Next()
        {
            // Next needs a stored record to step from, so an unsaved carrier does nothing.
            if (CarrierModel.Id == null)
            {
                return;
            }

            var current = await _carrierService.GetNextAsync(CarrierModel.Id!.Value);
            // A null result, or the same Id, leaves the current carrier in place, for example at
            // the end of the list.
            if (current == null || current.Id == CarrierModel.Id)
            {
                return;
            }

            await LoadCarrierAsync(current.Id!.Value);
        }

        [RelayCommand]
        private async Task Previous()
        {
            // Previous, like Next, needs a stored record to step from.
            if (CarrierModel.Id == null)
            {
                return;
            }

            var current = await _carrierService.GetPreviousAsync(CarrierModel.Id!.Value);
            // Nothing changes when there is no earlier carrier.
            if (current == null || current.Id == CarrierModel.Id)
            {
                return;
            }

            await LoadCarrierAsync(current.Id!.Value);
        }

        [RelayCommand]
        private async Task Last()
        {
            // Mirrors First, ending at the last carrier instead.
            var current = await _carrierService.GetLastAsync();
            if (current == null || current.Id == CarrierModel.Id)
            {
                return;
            }

            await LoadCarrierAsync(current.Id!.Value);
        }
    }
}
