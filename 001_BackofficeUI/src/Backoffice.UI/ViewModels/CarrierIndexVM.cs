/*
 * View model for a paged, searchable carrier grid. LoadDataAsync is the one path that fetches a
 * page from the carrier service with Country included, then replaces Items and the paging state on
 * the UI thread. Search, sort, refresh, delete and every paging command all end in that reload.
 * Each carrier-changed event from the event store also starts a reload, until UnregisterHandlers
 * removes the handler registered in the constructor. Changes to CurrentPage, TotalPages and
 * SelectedItem re-evaluate the CanExecute checks of the commands that depend on them.
 */
using Backoffice.Factories;
using Backoffice.Interfaces;
using Backoffice.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.ImportExport.Services;
using Shared.Interfaces;
using Shared.Wpf.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Backoffice.UI.ViewModels;

public partial class CarrierIndexVM : BaseEntityIndexVM<Carrier>, IEntityIndexVM<Carrier>
{
    private readonly ICarrierService _carrierService;
    private readonly IEntityEventStore _entityEventStore;
    private readonly ILogger<CarrierIndexVM> _logger;
    private readonly IMessageDialogManager _messageDialogManager;
    private readonly IUIThreadHelper _uiThreadHelper;
    /// <summary>
    /// Kept in a field so UnregisterHandler receives the same delegate instance that was
    /// registered; a fresh lambda would be a different delegate.
    /// </summary>
    private readonly Action<EntitiesChangedEvent<Carrier>> _carriersChangedHandler;
    /// <summary>
    /// Starts as name ascending. Sort replaces it only for the columns it recognises, and each
    /// reload reuses it.
    /// </summary>
    private List<OrderCriterion<Carrier>> _orderCriteria = [new OrderCriterion<Carrier>(c => c.Name, SortDirection.Ascending)];

    public ObservableCollection<Carrier> Items { get; } = [];

    /// <summary>
    /// Binding values are property paths on Carrier. Only Code and Name are marked sortable, which
    /// are the two paths Sort maps to order criteria.
    /// </summary>
    public ObservableCollection<DataGridColumnModel> ColumnDefinitions { get; } =
        [
            new TextDataGridColumnModel() { Header = "Código", Width = "75", Binding = "Code", IsSortable = true },
            new TextDataGridColumnModel() { Header = "NIF", Width = "100", Binding = "VatNumber" },
            new TextDataGridColumnModel() { Header = "Nome", Width = "*", Binding = "Name", IsSortable = true },
            new TextDataGridColumnModel() { Header = "Telefone", Width = "100", Binding = "Phone" },
            new TextDataGridColumnModel() { Header = "Email", Width = "175", Binding = "Email" },
            new TextDataGridColumnModel() { Header = "País", Width = "100", Binding = "Country.Name" },
            new BoolSymbolDataGridColumnModel() { Header = "Ativo", Width = "50", Binding = "Active" }
        ];

    public CarrierIndexVM(IEntityEventStore entityEventStore,
                            ILogger<CarrierIndexVM> logger,
                            ExportService exportService,
                            ImportService importService,
                            ICarrierService carrierService,
                            IMessageDialogManager messageDialogManager,
                            IUIThreadHelper uiThreadHelper,
                            IWindowFactory windowFactory) : base(entityEventStore, exportService, importService, messageDialogManager)
    {

        _carrierService = carrierService;
        _entityEventStore = entityEventStore;
        _logger = logger;
        _messageDialogManager = messageDialogManager;
        _uiThreadHelper = uiThreadHelper;

        // Subscribe to events
        _carriersChangedHandler = (evt) => OnCarriersChanged(evt);
        // Registered during construction, so the instance reacts to carrier changes from this
        // point until UnregisterHandlers is called.
        _entityEventStore.RegisterHandler(_carriersChangedHandler);

        // Load data
        _ = LoadDataAsync();
    }

    /// <summary>
    /// A null page reloads CurrentPage. Other values, including the -1 from GoLast, go to the
    /// service unchanged, and the page number the service returns is what gets stored.
    /// </summary>
    private async Task LoadDataAsync(int? page = null)
    {


        PaginatedResult<Carrier> paginatedResults;
        try
        {
            // Country is requested so the "Country.Name" column has data to bind to.
            string[] includeProperties = [nameof(Carrier.Country)];
            paginatedResults = await _carrierService.GetPaginatedAsync(page ?? CurrentPage, PageSize, SearchQuery, _orderCriteria, includeProperties);
            // The bound collection and paging properties are changed through the UI thread helper,
            // because this method is also started from the event handler.
            _uiThreadHelper.RunOnUIThread(() =>
            {
                Items.Clear();
                // Setting CurrentPage and TotalPages raises CanExecuteChanged on the four paging
                // commands.
                CurrentPage = paginatedResults.CurrentPage;
                TotalPages = paginatedResults.TotalPages;
                foreach (Carrier item in paginatedResults.Items)
                {
                    Items.Add(item);
                }
            });
        }
        catch (Exception ex)
        {
            // Failures are logged and shown, not rethrown. Callers that discard the task therefore
            // never see an unobserved exception from the load.
            _logger.LogError(ex, "Erro ao carregar dados das transportadoras.");
            _messageDialogManager.Show(ex.Message, "Erro ao carregar dados", MessageDialogButton.OK, MessageDialogIcon.Error);
            return;
        }

        return;
    }

    [RelayCommand]
    protected async Task Sort((string sortMemberPath, ListSortDirection sortDirection) parameter)
    {

        SortDirection sortDirection = parameter.sortDirection == ListSortDirection.Ascending ? SortDirection.Ascending : SortDirection.Descending;
        // The path is compared in lower case, so "Code" orders by Code. A column such as
        // "VatNumber" yields null, which keeps the previous order, and the grid still reloads.
        List<OrderCriterion<Carrier>>? orderCriteria = parameter.sortMemberPath.ToLower() switch
        {
            "name" => [new OrderCriterion<Carrier>(c => c.Name, sortDirection)],
            "code" => [new OrderCriterion<Carrier>(c => c.Code, sortDirection)],
            _ => null,
        };
        if (orderCriteria != null)
        {
            _orderCriteria = orderCriteria;
        }
        await LoadDataAsync();
    }

    [RelayCommand(CanExecute = nameof(CanAdd))]
    public async Task Add()
    {
        // Passes null where Edit passes SelectedItem.Id. ShowDialog blocks until the window
        // closes, and no reload follows here.
        CarrierDetailWindow view = new CarrierDetailWindow(null);
        view.ShowDialog();
        // Only there so the async method has an await.
        await Task.CompletedTask;
    }

    protected bool CanAdd()
    {
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    public async Task Edit()
    {
        if (SelectedItem == null)
        {
            return;
        }
        CarrierDetailWindow view = new CarrierDetailWindow(SelectedItem.Id);
        view.ShowDialog();
        await Task.CompletedTask;
    }

    protected bool CanEdit()
    {
        return SelectedItem != null;
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    public async Task Delete()
    {
        if (SelectedItem == null)
        {
            return;
        }

        // Confirm deletion with the user
        MessageDialogResult result = _messageDialogManager.Show("Tem a certeza que quer apagar esta transportadora?", "Confirmação",
            MessageDialogButton.OKCancel, MessageDialogIcon.Warning);

        // Any result other than OK, such as Cancel, stops without deleting.
        if (result != MessageDialogResult.OK)
        {
            return;
        }
        try
        {
            // Perform delete operation
            await _carrierService.DeleteAsync(SelectedItem);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao apagar a transportadora.");
            _messageDialogManager.Show(ex.Message, "Erro ao apagar", MessageDialogButton.OK, MessageDialogIcon.Error);
            // Returning here skips the reload, so the grid keeps its current rows after a failed
            // delete.
            return;
        }

        // Reload data
        await LoadDataAsync();
    }

    protected bool CanDelete()
    {
        return SelectedItem != null;
    }

    // Pagination

    [RelayCommand(CanExecute = nameof(CanGoFirst))]
    public async Task GoFirst()
    {
        await LoadDataAsync(1);
    }

    protected bool CanGoFirst()
    {
        // At page 1, First and Previous are disabled.
        return CurrentPage > 1;
    }

    [RelayCommand(CanExecute = nameof(CanGoLast))]
    public async Task GoLast()
    {
        await LoadDataAsync(-1);
    }

    protected bool CanGoLast()
    {
        // With TotalPages at 1, Last and Next are disabled, as are First and Previous when
        // CurrentPage is 1.
        return CurrentPage < TotalPages;
    }

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    public async Task GoPrevious()
    {
        // Clamped to 1 so a direct call on page 1 still requests page 1.
        await LoadDataAsync(Math.Max(1, CurrentPage - 1));
    }

    protected bool CanGoPrevious()
    {
        return CurrentPage > 1;
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    protected async Task GoNext()
    {
        // No upper bound is applied here; CanGoNext keeps the command within TotalPages.
        await LoadDataAsync(CurrentPage + 1);
    }

    protected bool CanGoNext()
    {
        return CurrentPage < TotalPages;
    }

    [RelayCommand]
    public async Task GoPage(object page)
    {
        // The cast unboxes the value, so the parameter must be a boxed int. Anything else, such as
        // a string from XAML, throws InvalidCastException.
        await LoadDataAsync((int)page);
    }

    [RelayCommand]
    public async Task Refresh()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task GridDoubleClick(Carrier? selectedCarrier)
    {
        // The parameter is not used. Edit works from SelectedItem, which the grid selection is
        // expected to set.
        await Edit();
    }
    [RelayCommand]
    public async Task Search()
    {
        // Reloads at the current page, not page 1.
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task ClearSearch()
    {
        // The query is cleared before reloading, so the fetch runs without a filter and stays on
        // the current page.
        SearchQuery = string.Empty;
        await LoadDataAsync();
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoFirstCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoPreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoLastCommand))]
    private int currentPage = 1;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoFirstCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoPreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoLastCommand))]
    private int totalPages = 1;

    /// <summary>
    /// Each request asks for up to 1000 carriers per page.
    /// </summary>
    [ObservableProperty]
    private int pageSize = 1000;

    [ObservableProperty]
    private string searchQuery = string.Empty;

    /// <summary>
    /// Changing the selection re-evaluates whether Edit and Delete can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private Carrier? selectedItem;

    /// <summary>
    /// "Name" with the default Ascending direction matches the initial _orderCriteria, so the
    /// grid's sort indicator agrees with the first load.
    /// </summary>
    [ObservableProperty]
    private string gridSortMemberPath = "Name";

    [ObservableProperty]
    private ListSortDirection gridSortDirection;

    private void OnCarriersChanged(EntitiesChangedEvent<Carrier> evt)
    {
        // Not awaited; LoadDataAsync handles its own errors.
        _ = LoadDataAsync();
    }

    public void UnregisterHandlers()
    {
        // Removes the delegate instance registered in the constructor. After this call, carrier
        // changes no longer reload the grid.
        _entityEventStore.UnregisterHandler(_carriersChangedHandler);
    }

}
