/*
 * View model behind the driver detail form: it either opens a blank driver or loads one by id,
 * holds it as a DriverModel, and exposes commands to save, delete, duplicate, pick or clear the
 * linked vehicle and employee, and step between records. All state lives in the DriverModel
 * property. Every load, reset or copy replaces that whole instance. The change hook moves the
 * PropertyChanged subscription to the new model and disposes the old one, so SaveCommand follows
 * the current model's IsChanged. Services come from ServiceLocator in the constructor, before any
 * loading starts.
 */
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Data.Common;
using Backoffice.UI.Views;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System.ComponentModel;
using System.Text;
using System.Windows;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Backoffice.UI.ViewModels
{
    public partial class DriverDetailVM : ObservableObject
    {
        #region Atributos

        /// <summary>
        /// Used for lookups by id and code, saving, deleting and first/next/previous/last
        /// navigation.
        /// </summary>
        private readonly IDriverService _driverService;
        private readonly ILogger<DriverDetailVM> _logger;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IToastManager _toastManager;
        private readonly DriverValidator _driverValidator = new();

        #endregion

        #region Eventos

        /// <summary>
        /// Raised by Cancel and when initialization throws; nothing in this class closes a window
        /// itself.
        /// </summary>
        public event Action? RequestClose;

        #endregion

        #region Propriedades

        /// <summary>
        /// Setting the generated DriverModel property re-evaluates the Duplicate, Delete and Save
        /// can-execute checks, since they read Id and IsChanged of the current model, and then runs
        /// OnDriverModelChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private DriverModel driverModel = new();

        #endregion

        #region Construtores

        public DriverDetailVM(Guid? driverId = null)
        {
            _driverService = ServiceLocator.GetRequiredService<IDriverService>();
            _logger = ServiceLocator.GetRequiredService<ILogger<DriverDetailVM>>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _toastManager = ServiceLocator.GetRequiredService<IToastManager>();

            // The task is not awaited, so the constructor returns before loading ends; errors are
            // handled inside InitializeAsync.
            InitializeAsync(driverId);
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Any exception from loading, including the not-found exception from LoadDriverAsync, is
        /// logged, shown to the user and turned into a RequestClose.
        /// </summary>
        private async Task InitializeAsync(Guid? driverId)
        {
            try
            {
                if (!driverId.HasValue)
                {
                    PrepareNewDriver();
                    return;
                }

                await LoadDriverAsync(driverId.Value);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar motorista");
                _messageDialogManager.Show($"Erro ao carregar motorista: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
                RequestClose?.Invoke();
            }
        }

        /// <summary>
        /// A new driver starts as active; assigning through the property disposes the previous
        /// model.
        /// </summary>
        private void PrepareNewDriver()
        {
            DriverModel = new DriverModel()
            {
                Active = true
            };
        }

        /// <summary>
        /// Clears Id so Save treats the copy as a new record, appends a suffix and drops employee
        /// and vehicle links, e.g. "Ana" becomes "Ana (copia)". The code is kept, so saving
        /// unchanged fails ValidateDatabase: the original is found by that code with a different
        /// Id.
        /// </summary>
        private void DuplicateDriver()
        {
            Driver driver = DriverModel.GetEntity();
            driver.Id = null;
            driver.Name += " (copia)";
            driver.Employee = null;
            driver.EmployeeId = null;
            driver.Vehicle = null;
            driver.VehicleId = null;
            // atribui nova instância de DriverModel
            DriverModel = new DriverModel(driver);
        }

        private async Task LoadDriverAsync(Guid driverId)
        {
            // Employee and Vehicle are loaded with the driver so the model can show the linked
            // records.
            string[] includes = { nameof(Driver.Employee), nameof(Driver.Vehicle) };
            Driver? driver = await _driverService.FindByIdAsync(driverId, includes);


            if (driver == null)
            {
                // Callers rely on this throw: InitializeAsync and Save catch it, while the
                // navigation commands only call this with ids the service just returned.
                throw new Exception("Motorista não encontrado");
            }

            DriverModel = new DriverModel(driver);

        }

        /// <summary>
        /// Unsubscribing and disposing the old model keeps a replaced instance from still driving
        /// SaveCommand.
        /// </summary>
        partial void OnDriverModelChanged(DriverModel oldValue, DriverModel newValue)
        {
            if (oldValue is not null)
            {
                oldValue.PropertyChanged -= DriverModel_PropertyChanged;
                oldValue.Dispose();
            }

            if (newValue is not null)
            {
                newValue.PropertyChanged += DriverModel_PropertyChanged;
            }
        }

        private void DriverModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsChanged matters here, because CanSave reads it.
            if (e.PropertyName == nameof(DriverModel.IsChanged))
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        [RelayCommand]
        protected void VehicleClear()
        {
            DriverModel.Vehicle = null;
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or closed without a selection; VehicleSearch
        /// then leaves the current vehicle untouched.
        /// </summary>
        protected Vehicle ShowVehicleSearchWindow()
        {
            VehicleSearchWindow searchWindow = new();
            bool? dialogResult = searchWindow.ShowDialog();
            if (dialogResult != true || searchWindow.Result == null)
            {
                return null!;
            }
            return searchWindow.Result!;
        }

        [RelayCommand]
        protected void VehicleSearch()
        {
            Vehicle? selectedEntity = ShowVehicleSearchWindow();

            if (selectedEntity == null)
            {
                return;
            }

            DriverModel.Vehicle = selectedEntity;
        }

        [RelayCommand]
        protected void EmployeeClear()
        {
            DriverModel.Employee = null;
        }

        /// <summary>
        /// Same contract as the vehicle search: null means nothing was chosen.
        /// </summary>
        protected Employee ShowEmployeeSearchWindow()
        {
            EmployeeSearchWindow searchWindow = new();
            bool? dialogResult = searchWindow.ShowDialog();
            if (dialogResult != true || searchWindow.Result == null)
            {
                return null!;
            }
            return searchWindow.Result!;
        }

        [RelayCommand]
        protected void EmployeeSearch()
        {
            Employee? selectedEntity = ShowEmployeeSearchWindow();

            if (selectedEntity == null)
            {
                return;
            }

            DriverModel.Employee = selectedEntity;
        }

        /// <summary>
        /// On failure the validator's reason is shown and the save stops before any database call.
        /// </summary>
        protected bool ValidateInputs(Driver driver)
        {
            ValidationResult result = _driverValidator.Validate(driver);
            if (!result.IsValid)
            {
                _messageDialogManager.Show(result.Reason, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A driver found with the same code counts as a clash only if its Id differs. Re-saving an
        /// existing driver passes, while a new driver (Id null) fails on any match.
        /// </summary>
        protected async Task<bool> ValidateDatabase(Driver driver)
        {
            Driver? byCode = await _driverService.FindByCodeAsync(driver.Code);
            if ((byCode is not null) && (byCode.Id != driver.Id))
            {
                _messageDialogManager.Show("Código já existe", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Save flow: build the entity, validate the inputs, validate code uniqueness, save, then
        /// reload by the returned Id so the model reflects the stored record with its includes.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save()
        {
            Driver driver = DriverModel.GetEntity();

            if (!ValidateInputs(driver))
            {
                return;
            }

            // The message is chosen before saving, because SaveAsync returns the driver with an Id
            // set.
            string message = driver.Id is null ? "Registo Criado!" : "Registo Atualizado!";
            try
            {
                if (!await ValidateDatabase(driver))
                {
                    return;
                }

                driver = await _driverService.SaveAsync(driver);
                // Reloading replaces DriverModel with a fresh instance built from the stored
                // record.
                await LoadDriverAsync(driver.Id!.Value);

                _toastManager.Show(message, "Successo", "WindowArea");
            }
            catch (Exception ex)
            {
                // Collects the message of the exception and of each inner exception, one per line,
                // so a wrapped error shows both the outer message and its cause.
                StringBuilder sb = new StringBuilder();

                while (ex is not null)
                {
                    sb.AppendLine(ex.Message);
                    ex = ex.InnerException!;
                }
                _messageDialogManager.Show($"Erro: {sb}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
            }
        }

        private bool CanSave()
        {
            return DriverModel.IsChanged;
        }
        /// <summary>
        /// Delete and Duplicate need a stored record, meaning an Id is present; a new unsaved
        /// driver disables both.
        /// </summary>
        protected bool CanDelete() => DriverModel.Id.HasValue;
        protected bool CanDuplicate() => DriverModel.Id.HasValue;

        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke();
        }

        [RelayCommand]
        private void New()
        {
            PrepareNewDriver();
        }

        [RelayCommand(CanExecute = nameof(CanDuplicate))]
        private void Duplicate()
        {
            DuplicateDriver();
        }

        /// <summary>
        /// Only a Yes answer proceeds; after a successful delete the form resets to a blank new
        /// driver.
        /// </summary>
        [RelayCommand(CanExecute = (nameof(CanDelete)))]
        private async Task Delete()
        {
            MessageDialogResult result = _messageDialogManager.Show("Tem a certeza que quer apagar este motorista?", "Confirmação", MessageDialogButton.YesNo, MessageDialogIcon.Question);
            if (result != MessageDialogResult.Yes)
            {
                return;
            }

            try
            {
                await _driverService.DeleteAsync(DriverModel.GetEntity());
                PrepareNewDriver();
            }
            catch (Exception ex)
            {
                // On failure the current model is kept, so the record stays on screen.
                _messageDialogManager.Show($"Erro ao apagar motorista: {ex.Message}", "Apagar Motorista", MessageDialogButton.OK, MessageDialogIcon.Error);
            }
        }

        /// <summary>
        /// First and Last need no current Id; reloading is skipped when the target is already the
        /// shown record.
        /// </summary>
        [RelayCommand]
        private async Task First()
        {
            Driver? driver = await _driverService.GetFirstAsync();
            if (driver == null || driver.Id == DriverModel.Id)
            {
                return;
            }
            await LoadDriverAsync(driver.Id!.Value);
        }

        [RelayCommand]
        private async Task Next()
        {
            // Next and Previous need a stored current record; on a new unsaved driver they do
            // nothing.
            if (DriverModel.Id == null) return;

            Driver? driver = await _driverService.GetNextAsync(DriverModel.Id.Value);
            if (driver == null || driver.Id == DriverModel.Id)
            {
                return;
            }
            await LoadDriverAsync(driver.Id!.Value);
        }

        [RelayCommand]
        private async Task Previous()
        {
            if (DriverModel.Id == null) return;

            Driver? driver = await _driverService.GetPreviousAsync(DriverModel.Id.Value);
            // A null result or the same Id means there is no other record in that direction, so
            // the form stays as it is.
            if (driver == null || driver.Id == DriverModel.Id)
            {
                return;
            }
            await LoadDriverAsync(driver.Id!.Value);
        }

        [RelayCommand]
        private async Task Last()
        {
            Driver? driver = await _driverService.GetLastAsync();
            if (driver == null || driver.Id == DriverModel.Id)
            {
                return;
            }
            await LoadDriverAsync(driver.Id!.Value);
        }

        #endregion
    }
}
