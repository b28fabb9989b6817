/*
 * View model for a dialog that edits one company record and can ask to be closed through
 * RequestClose. The constructor gets its services from the service locator and starts
 * initialization without awaiting it: countries load first, then the company, so the company's
 * country can be matched against Countries. The loaded entity is wrapped in a CompanyModel, and
 * that model's IsChanged notifications decide whether SaveCommand can run. Save validates the
 * entity, sends it to the company service, reloads it and reports the outcome in a toast or an
 * error dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Backoffice.UI.ViewModels
{
    public partial class CompanyDetailVM : ObservableObject
    {
        private readonly ICompanyService _companyService;
        private readonly ICountryService _countryService;
        private readonly ILogger<CompanyDetailVM> _logger;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IToastManager _toastManager;
        private readonly IUIThreadHelper _uiThreadHelper;

        private readonly CompanyValidator _companyValidator = new CompanyValidator();

        [ObservableProperty]
        public ObservableCollection<Country> countries = new ObservableCollection<Country>();

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private CompanyModel companyModel = new CompanyModel();

        public event System.Action? RequestClose;

        public CompanyDetailVM()
        {
            _companyService = ServiceLocator.GetRequiredService<ICompanyService>();
            _countryService = ServiceLocator.GetRequiredService<ICountryService>();
            _logger = ServiceLocator.GetRequiredService<ILogger<CompanyDetailVM>>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            // The task is discarded, so the constructor returns before any data arrives, and
            // errors reach the user only through the catch in InitializeAsync.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Countries must be filled before LoadCompanyAsync runs, because it looks up the
                // company's country in that collection.
                await RefreshDataAsync();
                await LoadCompanyAsync();
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Erro ao inicializar CompanyDetailVM");
                _messageDialogManager.Show(ex.Message);
                // A failed load shows the message and then asks the view to close, since there is
                // nothing valid to edit.
                RequestClose?.Invoke();
            }
        }

        protected async Task RefreshDataAsync()
        {
            // Only one refresh is listed; any further lookup refreshes added here would run
            // concurrently.
            await Task.WhenAll(
                RefreshCountriesAsync()
            );
        }

        protected async Task RefreshCountriesAsync()
        {
            var countries = await _countryService.GetAllAsync();
            // Countries is an observable collection, so clearing and refilling it happens on the
            // UI thread.
            _uiThreadHelper.RunOnUIThread(() =>
            {
                Countries.Clear();
                foreach (var item in countries)
                {
                    Countries.Add(item);
                }
            });
        }

        protected async Task LoadCompanyAsync()
        {
            var company = await _companyService.GetAsync();
            if (company.Country != null)
            {
                // Swaps in the matching instance from Countries, so the company refers to the same
                // object the list holds; it becomes null if no country has that id.
                company.Country = Countries.FirstOrDefault(c => c.Id == company.CountryId);
            }

            // Assigning the property runs OnCompanyModelChanged, which hooks the new model and
            // disposes the old one.
            CompanyModel = new CompanyModel(company);

        }

        /// <summary>
        /// Unhooking before disposing stops a replaced model from still refreshing SaveCommand.
        /// </summary>
        partial void OnCompanyModelChanged(CompanyModel? oldValue, CompanyModel newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= CompanyModel_PropertyChanged;
                oldValue.Dispose();
            }

            if (newValue != null)
            {
                newValue.PropertyChanged += CompanyModel_PropertyChanged;
            }
        }

        private void CompanyModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CompanyModel.IsChanged))
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        protected bool Validate(Company company)
        {
            var validationResult = _companyValidator.Validate(company);
            if (!validationResult.IsValid)
            {
                _messageDialogManager.Show(validationResult.Reason, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Stop);
                return false;
            }

            return true;
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save()
        {
            var company = CompanyModel.GetEntity();

            if (!Validate(company))
                return;

            // A null Id means the record has not been stored yet, so the message is chosen before
            // the update.
            var message = company.Id == null ? "Registo Criado!" : "Registo Atualizado!";

            try
            {
                await _companyService.UpdateAsync(company);
                // The reload replaces CompanyModel with one built from the stored data.
                await LoadCompanyAsync();

                _toastManager.Show(message, "Successo");
            }
            catch (System.Exception ex)
            {
                // Errors from either the update or the reload end up here, and no success toast is
                // shown.
                _messageDialogManager.Show("Erro: " + ex.Message, "Erro", MessageDialogButton.OK, MessageDialogIcon.Stop);
            }
        }

        private bool CanSave() => CompanyModel.IsChanged;

        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke();
        }
    }
}
