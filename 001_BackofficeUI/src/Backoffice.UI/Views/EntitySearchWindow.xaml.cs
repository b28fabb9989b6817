using System.Linq.Expressions;
using Backoffice.UI.ViewModels;
using Shared.Data.Common;
using Shared.Interfaces;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

/// <summary>A search window listing records by code and name.</summary>
public partial class EntitySearchWindow : BackofficeWindow
{
    /// <summary>
    /// Only subclasses construct this; the content is loaded before a subclass sets the title and
    /// view model.
    /// </summary>
    protected EntitySearchWindow()
    {
        InitializeComponent();
    }
}

/// <summary>Searches the records of T by code or name; Result is the record picked.</summary>
public class EntitySearchWindow<T> : EntitySearchWindow where T : class, IEntity
{
    public T? Result;

    protected EntitySearchWindow(string title, IEntityService<T> service, Expression<Func<T, object>> orderKey)
    {
        Title = title;
        // Each search fetches only the first page of up to 1000 matches, sorted ascending by the
        // order key.
        var viewModel = new SearchVM<T>(async text => (await service.GetPaginatedAsync(1, 1000, text, [new(orderKey, SortDirection.Ascending)])).Items);
        viewModel.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = viewModel;
        _ = viewModel.Search();
    }
}
