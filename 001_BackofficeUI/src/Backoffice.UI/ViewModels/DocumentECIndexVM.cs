using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Events.Interfaces;
using Shared.ImportExport.Services;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public class DocumentECIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    ExportService exportService, ImportService importService, IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("EC", documentService, uiThreadHelper, entityEventStore, exportService, importService, messageDialogManager)
{
    public Window? Window { get; set; }

    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentECDetailWindow(documentId) { Owner = Window };
}
