/*
 * Picks lines of an order for the given series and supplier; Result holds the document the view
 * model returns.
 */
using Backoffice.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class DocumentRFSearchWindow : BackofficeWindow
{
    public Document? Result;

    public DocumentRFSearchWindow(Guid seriesId, Guid supplierId, Dictionary<Guid, List<Guid>> excludedLineIds)
    {
        InitializeComponent();
        // ActivatorUtilities takes the ids and the excluded lines from the arguments, and the
        // remaining constructor services from the provider.
        var vm = ActivatorUtilities.CreateInstance<DocumentRFSearchVM>(ServiceLocator.ServiceProvider, seriesId, supplierId, excludedLineIds);
        vm.RequestClose += (hasResult, result) =>
        {
            Result = result;
            DialogResult = hasResult;
        };
        DataContext = vm;
    }
}
