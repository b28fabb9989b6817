using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Events.Interfaces;
using Shared.ImportExport.Services;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

/// <summary>The supplier returns (DF). They are made from a finished receipt, so new opens the receipts and a return opens in the receipt screen.</summary>
public class DocumentDFIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    ExportService exportService, ImportService importService, IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("DF", documentService, uiThreadHelper, entityEventStore, exportService, importService, messageDialogManager)
{
    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentRMDetailWindow(documentId);
}
