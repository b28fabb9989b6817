using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Client.Interfaces;
using Shared.Events.Interfaces;
using Shared.ImportExport.Services;

namespace Backoffice.UI.ViewModels;

/// <summary>Base of the index screens: the services each index is given. The list, paging, search and selection belong to each index.</summary>
public abstract class BaseEntityIndexVM<T>(IEntityEventStore entityEventStore, ExportService exportService, ImportService importService, IMessageDialogManager messageDialogManager)
    : ObservableObject where T : class
{
    protected IEntityEventStore EntityEventStore { get; } = entityEventStore;
    protected ExportService ExportService { get; } = exportService;
    protected ImportService ImportService { get; } = importService;
    protected IMessageDialogManager MessageDialogManager { get; } = messageDialogManager;
}
