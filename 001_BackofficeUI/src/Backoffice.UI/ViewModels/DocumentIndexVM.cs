/*
 * A document list loads one page at a time from IDocumentService, filtered by document type and
 * search text and ordered by the current sort criteria. Each page also loads the party and status
 * for the grid columns. Every reload goes through LoadDataAsync, which the constructor, the pager,
 * search, sort, refresh and the change handler all call. The result replaces Items and the pager
 * state on the UI thread. Subclasses supply the type code, the optional party and the detail
 * window, and the owning window must call UnregisterHandlers when it closes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using Shared.Wpf.Common;

namespace Backoffice.UI.ViewModels;

/// <summary>The index of the documents of one type: paging, search, sort, new and open in the type's detail window, refresh on change.</summary>
public abstract partial class DocumentIndexVM : ObservableObject, IEntityIndexVM<Document>
{
    /// <summary>
    /// Navigation properties loaded with each page: the party, when one is given, and
    /// DocumentStatus. The grid binds them as Party.Name and DocumentStatus.Description.
    /// </summary>
    private readonly string[] _includes;
    private readonly string _documentTypeCode;
    private readonly IDocumentService _documentService;
    private readonly IUIThreadHelper _uiThreadHelper;
    private readonly IMessageDialogManager _messageDialogManager;
    private readonly IEntityEventStore _entityEventStore;
    /// <summary>
    /// Kept in a field so that UnregisterHandlers removes the same delegate instance that was
    /// registered.
    /// </summary>
    private readonly Action<EntitiesChangedEvent<Document>> _documentsChangedHandler;
    /// <summary>
    /// The default order puts the newest date first, then sorts by barcode descending where dates
    /// are equal; Sort replaces this whole list with a single criterion.
    /// </summary>
    private List<OrderCriterion<Document>> _orderCriteria = [new(d => d.Date, SortDirection.Descending), new(d => d.Barcode, SortDirection.Descending)];

    public ObservableCollection<Document> Items { get; } = [];

    public ObservableCollection<DataGridColumnModel> ColumnDefinitions { get; } =
    [
        new TextDataGridColumnModel { Header = "Documento", Width = "120", Binding = "Barcode", IsSortable = true },
        new TextDataGridColumnModel { Header = "Data", Width = "140", Binding = "Date", IsSortable = true },
        new TextDataGridColumnModel { Header = "Estado", Width = "120", Binding = "DocumentStatus.Description" },
    ];

    /// <summary>
    /// Rows per page requested from the service.
    /// </summary>
    public int PageSize { get; set; } = 100;

    /// <summary>
    /// Changing the page or the page count re-evaluates CanExecute on all four pager commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoFirstCommand), nameof(GoPreviousCommand), nameof(GoNextCommand), nameof(GoLastCommand))]
    private int currentPage = 1;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoFirstCommand), nameof(GoPreviousCommand), nameof(GoNextCommand), nameof(GoLastCommand))]
    private int totalPages = 1;

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    private Document? selectedItem;

    /// <param name="party">The document's party shown in the list (Customer or Supplier), or null for none.</param>
    protected DocumentIndexVM(string documentTypeCode, string? party, IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
        IMessageDialogManager messageDialogManager)
    {
        _documentTypeCode = documentTypeCode;
        _documentService = documentService;
        _uiThreadHelper = uiThreadHelper;
        _messageDialogManager = messageDialogManager;
        _entityEventStore = entityEventStore;
        // Example: party "Supplier" gives the includes [Supplier, DocumentStatus] and a
        // "Fornecedor" column bound to Supplier.Name. The column is inserted at index 2, between
        // Data and Estado; any other party gets the header "Cliente".
        _includes = party is null ? [nameof(Document.DocumentStatus)] : [party, nameof(Document.DocumentStatus)];
        if (party is not null)
            ColumnDefinitions.Insert(2, new TextDataGridColumnModel { Header = party == nameof(Document.Supplier) ? "Fornecedor" : "Cliente", Width = "*", Binding = party + ".Name" });
        // The event's content is ignored: any document change reloads the current page with the
        // current search and order.
        _documentsChangedHandler = e => _ = LoadDataAsync();
        entityEventStore.RegisterHandler(_documentsChangedHandler);
        // The first load starts without being awaited; LoadDataAsync reports its own failures.
        _ = LoadDataAsync();
    }

    public void UnregisterHandlers() => _entityEventStore.UnregisterHandler(_documentsChangedHandler);

    /// <summary>The detail window of the type, on a new document (null) or on the given one.</summary>
    protected abstract Window CreateDetailWindow(Guid? documentId);

    private async Task LoadDataAsync(int? page = null)
    {
        try
        {
            // A null page means the current page is reloaded.
            var result = await _documentService.GetPaginatedByTypeAsync(_documentTypeCode, page ?? CurrentPage, PageSize, SearchQuery, _orderCriteria, _includes);
            // Items and the pager are updated on the UI thread because loads also start from the
            // change handler. The page shown is taken from the result, not from the page number
            // that was requested.
            _uiThreadHelper.RunOnUIThread(() =>
            {
                Items.Clear();
                CurrentPage = result.CurrentPage;
                TotalPages = result.TotalPages;
                foreach (var item in result.Items)
                    Items.Add(item);
            });
        }
        catch (Exception ex)
        {
            // On failure the error is shown, and Items and the pager keep their previous contents.
            _messageDialogManager.Show(ex.Message, "Erro ao carregar dados", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    [RelayCommand]
    private async Task Sort((string sortMemberPath, ListSortDirection sortDirection) parameter)
    {
        // Only Barcode and Date map to a key. Other columns give null and keep the previous order,
        // but the page is still reloaded.
        Expression<Func<Document, object>>? key = parameter.sortMemberPath switch
        {
            nameof(Document.Barcode) => d => d.Barcode,
            nameof(Document.Date) => d => d.Date,
            _ => null,
        };
        if (key != null)
            _orderCriteria = [new(key, parameter.sortDirection == ListSortDirection.Ascending ? SortDirection.Ascending : SortDirection.Descending)];
        // Reloads the current page, not page 1.
        await LoadDataAsync();
    }

    [RelayCommand]
    private void Add() => CreateDetailWindow(null).ShowDialog();

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Edit() => GridDoubleClick(SelectedItem);

    /// <summary>
    /// Edit is enabled only while a row is selected, and this is re-evaluated whenever SelectedItem
    /// changes.
    /// </summary>
    private bool CanEdit() => SelectedItem != null;

    [RelayCommand]
    private void GridDoubleClick(Document? document)
    {
        // A null row, or a document without an Id, opens nothing.
        if (document?.Id != null)
            CreateDetailWindow(document.Id).ShowDialog();
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private Task GoFirst() => LoadDataAsync(1);

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private Task GoPrevious() => LoadDataAsync(CurrentPage - 1);

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private Task GoNext() => LoadDataAsync(CurrentPage + 1);

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private Task GoLast() => LoadDataAsync(-1);

    /// <summary>
    /// Example: on page 3 of 3, First and Previous are enabled and Next and Last are disabled. With
    /// a single page, all four are disabled.
    /// </summary>
    private bool CanGoBack() => CurrentPage > 1;

    private bool CanGoForward() => CurrentPage < TotalPages;

    [RelayCommand]
    private Task Refresh() => LoadDataAsync();

    /// <summary>
    /// A new search starts again at page 1, because the old page number may not exist in the new
    /// result.
    /// </summary>
    [RelayCommand]
    private Task Search() => LoadDataAsync(1);

    [RelayCommand]
    private Task ClearSearch()
    {
        // The query is cleared before the reload so that LoadDataAsync reads the empty filter.
        SearchQuery = string.Empty;
        return LoadDataAsync(1);
    }
}
