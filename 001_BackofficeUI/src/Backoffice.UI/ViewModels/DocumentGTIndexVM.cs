/*
 * Index of "GT" documents; it passes null where EC and EX pass the Customer property name, and
 * opens each in a DocumentGTDetailWindow.
 */
using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public class DocumentGTIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("GT", null, documentService, uiThreadHelper, entityEventStore, messageDialogManager)
{
    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentGTDetailWindow(documentId);
}
