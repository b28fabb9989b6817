/*
 * Backs a customer picker dialog by loading one page of customers into Items from the customer
 * service, using the current page, page size, search text, filter and includes. A reload runs
 * whenever a paging, search or refresh command executes, and whenever the entity event store
 * raises a customer-changed event. Confirm and Cancel report the outcome through RequestClose,
 * with the selected customer or null. The handler registered in the constructor stays registered
 * until UnregisterHandlers is called, so the owner of the dialog has to call it when the dialog
 * closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using System.Collections.ObjectModel;
using System.Windows;

namespace Backoffice.UI.ViewModels
{
    public partial class CustomerSearchVM : ObservableObject
    {
        /// <summary>
        /// The flag is true only from Confirm, which sends SelectedItem; Cancel sends false with
        /// null.
        /// </summary>
        public event Action<bool, Customer>? RequestClose;

        private readonly ICustomerService _customerService = ServiceLocator.GetRequiredService<ICustomerService>();
        private readonly IEntityEventStore _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        private readonly IMessageDialogManager _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        /// <summary>
        /// Kept in a field so that UnregisterHandlers passes the same delegate instance that the
        /// constructor registered.
        /// </summary>
        private readonly Action<EntityChangedEvent<Customer>> _customerChangedHandler;
        private readonly CustomerFilter _filter;
        private readonly string[] _includes = Array.Empty<string>();

        public ObservableCollection<Customer> Items { get; } = new();

        [ObservableProperty]
        private int currentPage = 1;
        [ObservableProperty]
        private int totalPages = 1;
        [ObservableProperty]
        private int pageSize = 1000;
        [ObservableProperty]
        private string searchQuery = string.Empty;
        [ObservableProperty]
        private Customer? selectedItem;

        public CustomerSearchVM(CustomerFilter? filter = null, string[]? includes = null)
        {
            // A null filter is stored as null and passed unchanged to GetPaginatedAsync on every
            // load.
            _filter = filter!;
            _includes = includes ?? Array.Empty<string>();

            // Register the event handler
            _customerChangedHandler = evt =>
            {
                // BeginInvoke queues the reload on the UI dispatcher, so the bound Items
                // collection is only changed on the UI thread. Every change event reloads the
                // whole current page, whichever customer changed.
                Application.Current.Dispatcher.BeginInvoke(async () =>
                {
                    await LoadDataAsync();
                });
            };
            _entityEventStore.RegisterHandler(_customerChangedHandler);

            // The initial load is not awaited; any exception is caught inside LoadDataAsync and
            // shown in a dialog.
            _ = LoadDataAsync();
        }


        private async Task LoadDataAsync()
        {
            try
            {
                // Union drops repeated include names, so ["Orders", "Orders"] becomes ["Orders"].
                var combinedIncludes = Array.Empty<string>().Union(_includes).ToArray();

                var paginatedData = await _customerService.GetPaginatedAsync(CurrentPage, PageSize, SearchQuery, _filter, combinedIncludes);

                // Items is cleared only after the service call returns, so a failed call leaves
                // the previous page on screen.
                Items.Clear();

                // The requested page is overwritten with the page the service reports, so a
                // request such as -1 from GoLast is replaced by whatever page number comes back.
                CurrentPage = paginatedData.CurrentPage;
                TotalPages = paginatedData.TotalPages;

                foreach (var item in paginatedData.Items)
                    Items.Add(item);
            }
            catch (Exception ex)
            {
                _messageDialogManager.Show($"Erro ao carregar clientes: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
            }
        }

        public void UnregisterHandlers()
        {
            _entityEventStore.UnregisterHandler(_customerChangedHandler);
        }


        [RelayCommand]
        public async Task Cancel()
        {
            RequestClose?.Invoke(false, null!);
            await Task.CompletedTask;
        }

        [RelayCommand]
        public async Task Confirm()
        {
            // With nothing selected, Confirm does nothing and the dialog stays open.
            if (SelectedItem == null)
                return;

            RequestClose?.Invoke(true, SelectedItem);
            await Task.CompletedTask;
        }


        [RelayCommand]
        public async Task GoFirst()
        {
            CurrentPage = 1;
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task GoLast()
        {
            // -1 es el valor para la última página
            CurrentPage = -1;
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task GoPrevious()
        {
            // No bound is applied here; the decremented or incremented number goes to the service
            // as is, and LoadDataAsync then resets CurrentPage from the reply.
            CurrentPage--;
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task GoNext()
        {
            CurrentPage++;
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task GoPage(object page)
        {
            // The command parameter arrives as object and is unboxed, so it has to be a boxed int.
            CurrentPage = (int)page;
            await LoadDataAsync();
        }


        [RelayCommand]
        public async Task Refresh()
        {
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task GridDoubleClick(Customer selectedCustomer)
        {
            // The double-clicked customer argument is ignored; Confirm uses SelectedItem, which
            // has to be set by then.
            await Confirm();
        }


        [RelayCommand]
        public async Task Search()
        {
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task ClearSearch()
        {
            // Search and ClearSearch keep the current page number rather than going back to page
            // 1.
            SearchQuery = string.Empty;
            await LoadDataAsync();
        }
    }
}
