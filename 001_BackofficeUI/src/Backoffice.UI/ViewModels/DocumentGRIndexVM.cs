using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Events.Interfaces;
using Shared.ImportExport.Services;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public class DocumentGRIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    ExportService exportService, ImportService importService, IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("GR", documentService, uiThreadHelper, entityEventStore, exportService, importService, messageDialogManager)
{
    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentGRDetailWindow(documentId);
}
