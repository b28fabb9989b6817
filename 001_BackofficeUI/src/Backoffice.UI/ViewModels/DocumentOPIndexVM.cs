/*
 * Index of the "OP" documents, with no party column or include, only the status; new and existing
 * documents open in DocumentOPDetailWindow.
 */
using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public class DocumentOPIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("OP", null, documentService, uiThreadHelper, entityEventStore, messageDialogManager)
{
    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentOPDetailWindow(documentId);
}
