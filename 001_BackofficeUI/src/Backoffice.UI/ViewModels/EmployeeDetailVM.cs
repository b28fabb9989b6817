using Backoffice.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Data.Common;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Backoffice.UI.ViewModels
{
    public partial class EmployeeDetailVM : ObservableObject
    {
        #region Private Fields

        private readonly IEmployeeService _employeeService;
        private readonly ICountryService _countryService;
        private readonly IMessageDialogManager _messageDialogManager;
        private readonly IToastManager _toastManager;
        private readonly IUIThreadHelper _uiThreadHelper;

        #endregion

        #region Validators

        // Validators
        private readonly EmployeeValidator _employeeValidator = new EmployeeValidator();

        #endregion

        #region Constructors

        // Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="EmployeeDetailVM"/> class.
        /// </summary>
        /// <param name="employeeId"></param>
        public EmployeeDetailVM(Guid? employeeId = null)
        {
            // Get required services
            _employeeService  = ServiceLocator.GetRequiredService<IEmployeeService>();
            _countryService = ServiceLocator.GetRequiredService<ICountryService>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
            _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            // Initialize the view model
            _ = InitializeAsync(employeeId);
        }

        /// <summary>
        /// Started from the constructor without being awaited, so it catches everything itself. A
        /// failure loading countries or the employee shows a dialog and raises RequestClose.
        /// </summary>
        private async Task InitializeAsync(Guid? employeeId)
        {
            try
            {
                // Refresh data
                await RefreshData();

                // Check if is new employee
                if (employeeId == null)
                {
                    // Prepare new employee
                    PrepareNewEmployee();
                    return;
                }

                // Load Employee
                await LoadEmployeeAsync(employeeId.Value);
            }
            catch (Exception ex)
            {
                // Show error
                _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.Ok, MessageDialogIcon.Error);

                // Request close
                RequestClose?.Invoke();
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Countries are loaded before any employee is set, and a failure here aborts
        /// initialisation like a failed employee load. Task.WhenAll over one task behaves like
        /// awaiting it directly; further lookup loads can join it and run together.
        /// </summary>
        private async Task RefreshData()
        {
            // Refresh countries async
            Task taskRefreshCountries = RefreshCountries();

            // Wait for all tasks
            await Task.WhenAll(taskRefreshCountries);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The whole refill, service call included, goes through the UI thread helper.
        /// ObservableCollection changes raise CollectionChanged, which bound controls expect on the
        /// UI thread. The same collection instance is cleared and refilled, so bindings on
        /// Countries stay attached; an empty result leaves it empty.
        /// </summary>
        private async Task RefreshCountries()
        {
            // Execute in UI thread
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                // Get all
                List<Country> countries = await _countryService.GetAllAsync();

                // Clear Countries
                Countries.Clear();

                // Extract
                foreach (Country country in countries)
                {
                    // Add to the collection
                    Countries.Add(country);
                }
            });
        }

        #endregion

        #region Properties

        /// <summary>
        /// Delete, Duplicate and Save re-evaluate when the model reference is replaced. Save also
        /// follows IsChanged through EmployeeModel_PropertyChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        EmployeeModel employeeModel = new EmployeeModel();

        /// <summary>
        /// Filled in place by RefreshCountries rather than reassigned.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<Country> countries = new ObservableCollection<Country>();

        #endregion

        #region Event Handlers

        /// <summary>
        /// Each assigned EmployeeModel is owned here. The old one is unhooked and disposed on
        /// replacement, so a discarded model can no longer refresh SaveCommand.
        /// </summary>
        partial void OnEmployeeModelChanged(EmployeeModel? oldValue, EmployeeModel newValue)
        {
            // Detach from the previous model
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= EmployeeModel_PropertyChanged;
                oldValue.Dispose();
            }

            // Attach to the new model
            if (newValue != null)
            {
                newValue.PropertyChanged += EmployeeModel_PropertyChanged;
            }
        }

        /// <summary>
        /// NotifyCanExecuteChangedFor covers only reassignment of EmployeeModel. Edits inside the
        /// model reach SaveCommand only through this IsChanged handler.
        /// </summary>
        private void EmployeeModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Check PropertyName equals IsChanged
            if (e.PropertyName == nameof(EmployeeModel.IsChanged))
            {
                // Refresh the Save Command
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Clear the User of the employee
        /// </summary>
        [RelayCommand]
        protected void UserClear()
        {
            // Clear the user of the employee
            EmployeeModel.User = null;
        }

        /// <summary>
        /// Show the User Search Window
        /// </summary>
        /// <returns>The User, if Ok. Else, null</returns>
        protected User? ShowUserSearchWindow()
        {
            // Create an instance of the view
            UserSearchWindow window = new UserSearchWindow();

            // Show dialog
            bool? dialogResult = window.ShowDialog();

            // Check if result is NULL or False
            if (dialogResult is null || dialogResult == false || window.Result is null)
            {
                // Cancel Operation
                return null;
            }

            // Get result
            return window.Result;
        }

        /// <summary>
        /// Open User Search Select
        /// </summary>
        [RelayCommand]
        protected void UserSearch()
        {
            // Open user search
            User? user = ShowUserSearchWindow();

            // Check if User is NULL
            if (user == null)
            {
                // Cancel Operation
                return;
            }

            // Set User
            EmployeeModel.User = user;
        }

        /// <summary>
        /// Validate employee
        /// </summary>
        /// <param name="employee"></param>
        /// <returns></returns>
        protected bool Validate(Employee employee)
        {
            // Validate
            var result = _employeeValidator.Validate(employee);
            // A failure shows the validator's reason and stops the save before any service call.
            if (!result.IsValid)
            {
                // Show error message
                _messageDialogManager.Show(result.Reason, "Erro Validação", MessageDialogButton.Ok, MessageDialogIcon.Error);
                return false;
            }

            // OK
            return true;
        }

        /// <summary>
        /// Validate employee database constraints
        /// </summary>
        /// <param name="employee"></param>
        /// <returns></returns>
        protected async Task<bool> ValidateDatabase(Employee employee)
        {
            // Get employee by code
            Employee? dbEmployee = await _employeeService.FindByCodeAsync(employee.Code);

            // Check if employee was found
            if (dbEmployee != null)
            {
                // Check if is not the same record
                if (dbEmployee.Id != employee.Id)
                {
                    // Show error message
                    _messageDialogManager.Show("Código já existe", "Erro Validação", MessageDialogButton.Ok, MessageDialogIcon.Error);
                    // A code match on the same Id is this record, so saving with an unchanged code
                    // passes. A new employee has a null Id, so any match fails.
                    return false;
                }
            }

            // OK
            return true;
        }

        /// <summary>
        /// Save Employee
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save()
        {
            // Get Employee
            Employee employee = EmployeeModel.GetEntity();

            // Validate
            if (!Validate(employee))
            {
                return;
            }

            // Define message to show
            string message = (employee.Id == null ? "Registo Criado!" : "Registo Atualizado!");

            // The database check runs inside the try because it calls the service and can throw.
            // The message above is fixed before SaveAsync, because SaveAsync gives a new record
            // its Id and the message would otherwise always read as an update.
            try
            {
                // Validate database constraints
                if (!await ValidateDatabase(employee))
                {
                    return;
                }

                // Save Employee
                employee = await _employeeService.SaveAsync(employee);

                // Reload entity
                await LoadEmployeeAsync(employee.Id!.Value);

                // Notify saved
                _toastManager.Show(message, "Sucesso", "WindowArea");
            }
            catch (Exception ex)
            {
                // Extract message
                StringBuilder sbMessage = new StringBuilder();
                // Walks the InnerException chain so each nested cause appears on its own line, a
                // wrapper error first and the underlying one after. The loop stops when
                // InnerException is null.
                while (ex != null)
                {
                    // Append message
                    sbMessage.AppendLine(ex.Message);

                    // Get next iteration
                    ex = ex.InnerException!;
                }

                // Show error
                _messageDialogManager.Show($"Erro: {sbMessage}", "Erro", MessageDialogButton.Ok, MessageDialogIcon.Error);
            }
        }
        /// <summary>
        /// Save is enabled only while the model reports pending changes. Reloading after a save
        /// replaces the model, so the button then follows the fresh model's IsChanged.
        /// </summary>
        private bool CanSave()
        {
            return EmployeeModel.IsChanged;
        }
        /// <summary>
        /// Only stored employees, those with an Id, can be deleted or duplicated.
        /// </summary>
        protected bool CanDelete() => EmployeeModel.Id.HasValue;
        protected bool CanDuplicate() => EmployeeModel.Id.HasValue;

        /// <summary>
        /// Cancel
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Request close
            RequestClose?.Invoke();
        }

        /// <summary>
        /// New
        /// </summary>
        [RelayCommand]
        private void New()
        {
            PrepareNewEmployee();
        }

        /// <summary>
        /// Duplicate
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDuplicate))]
        private void Duplicate()
        {
            DuplicateEmployee();
        }

        /// <summary>
        /// Delete
        /// </summary>
        /// <returns></returns>
        [RelayCommand(CanExecute = nameof(CanDelete))]
        private async Task Delete()
        {
            // Confirm deletion
            var dialogResponse = _messageDialogManager.Show("Tem a certeza que quer apagar este funcionário?", "Confirmação", MessageDialogButton.YesNo, MessageDialogIcon.Question);
            // Any answer but Yes leaves the record untouched.
            if (dialogResponse != MessageDialogResult.Yes)
            {
                return;
            }

            // On success the form switches to a blank employee. On failure the current record and
            // its edits stay.
            try
            {
                // Delete
                await _employeeService.DeleteAsync(EmployeeModel.GetEntity());

                // New Employee
                PrepareNewEmployee();
            }
            catch (Exception ex)
            {
                // Show error
                _messageDialogManager.Show($"Erro ao apagar funcionário: {ex.Message}", "Apagar Funcionário", MessageDialogButton.Ok, MessageDialogIcon.Error);
            }

        }

        /// <summary>
        /// First
        /// </summary>
        [RelayCommand]
        private async Task First()
        {
            // Get first employee
            Employee? employee = await _employeeService.GetFirstAsync();

            // Check if nothing was found or we are currently in the first record
            if (employee == null || employee.Id == EmployeeModel.Id)
            {
                // Cancel load
                return;
            }

            // Load employee
            await LoadEmployeeAsync(employee.Id!.Value);
        }

        /// <summary>
        /// Next
        /// </summary>
        [RelayCommand]
        private async Task Next()
        {
            // Check if the current record has an id
            if (EmployeeModel.Id == null)
            {
                // A new, unsaved employee has no position to move from, so Next and Previous do
                // nothing until it is saved. Like First and Last, they also skip the reload when
                // the target is the record already shown, which keeps unsaved edits.
                return;
            }

            // Get next employee
            Employee? employee = await _employeeService.GetNextAsync(EmployeeModel.Id!.Value);

            // Check if nothing was found or we are currently in the last record
            if (employee == null || employee.Id == EmployeeModel.Id)
            {
                // Cancel load next
                return;
            }

            // Load employee
            await LoadEmployeeAsync(employee.Id!.Value);
        }

        /// <summary>
        /// Previous
        /// </summary>
        [RelayCommand]
        private async Task Previous()
        {
            // Check if the current record has an id
            if (EmployeeModel.Id == null)
            {
                return;
            }

            // Get previous employee
            Employee? employee = await _employeeService.GetPreviousAsync(EmployeeModel.Id!.Value);

            // Check if nothing was found or we are currently in the first record
            if (employee == null || employee.Id == EmployeeModel.Id)
            {
                // Cancel load previous
                return;
            }

            // Load employee
            await LoadEmployeeAsync(employee.Id!.Value);
        }

        /// <summary>
        /// Last
        /// </summary>
        [RelayCommand]
        private async Task Last()
        {
            // Get Employee
            Employee? employee = await _employeeService.GetLastAsync();

            // Check if nothing was found or we are currently in the last record
            if (employee == null || employee.Id == EmployeeModel.Id)
            {
                // Cancel load
                return;
            }

            // Load employee
            await LoadEmployeeAsync(employee.Id!.Value);
        }

        /// <summary>
        /// Load employee
        /// </summary>
        /// <param name="employeeId"></param>
        /// <returns></returns>
        private async Task LoadEmployeeAsync(Guid employeeId)
        {
            // User is included so the model has the linked user to show and clear.
            string[] includeProperties =
                {
                nameof(Employee.User)
            };

            // Get Employee by Id
            Employee? employee = await _employeeService.FindByIdAsync(employeeId, includeProperties);
            // Throwing hands a missing record to the caller's handler: InitializeAsync closes the
            // window and Save shows the error.
            if (employee == null)
            {
                throw new Exception("Funcionário não encontrado");
            }

            // Set Model
            EmployeeModel = new EmployeeModel(employee);
        }

        /// <summary>
        /// Prepare a new employee
        /// </summary>
        /// <returns></returns>
        private void PrepareNewEmployee()
        {
            // Create a new employee
            EmployeeModel = new EmployeeModel()
{
// Active by default
    IsActive = true
            };
        }
        /// <summary>
        /// Duplicate the employee
        /// </summary>
        private void DuplicateEmployee()
        {
            // Get employee in db object
            Employee employee = EmployeeModel.GetEntity();

            // Clear information
            employee.Id = null;
            // Id and Code are cleared so the copy counts as a new record and does not collide with
            // the original in the code check. A name "X" becomes "X (copia)".
            employee.Code = string.Empty;
            employee.Name = $"{employee.Name} (copia)";

            // Assign to model
            EmployeeModel = new EmployeeModel(employee);
        }

        #endregion

        #region Events

        /// <summary>
        /// Request to close window
        /// </summary>
        public event Action? RequestClose;
        #endregion

    }
}
