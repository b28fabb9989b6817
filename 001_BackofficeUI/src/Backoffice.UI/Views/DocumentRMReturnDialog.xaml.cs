/*
 * Dialog built around a given document, with DocumentRMReturnVM created through
 * ActivatorUtilities.
 */
using Backoffice.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class DocumentRMReturnDialog : BackofficeWindow
{
    public DocumentRMReturnDialog(Document document)
    {
        InitializeComponent();
        var vm = ActivatorUtilities.CreateInstance<DocumentRMReturnVM>(ServiceLocator.ServiceProvider, document);
        vm.RequestClose += Close;
        DataContext = vm;
        // Loading starts after DataContext is set and is not awaited.
        _ = vm.LoadAsync();
    }
}
