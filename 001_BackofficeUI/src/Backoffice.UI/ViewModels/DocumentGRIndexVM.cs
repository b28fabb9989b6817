/*
 * Index of "GR" documents; it passes null where EC and EX pass the Customer property name, and
 * opens each in a DocumentGRDetailWindow.
 */
using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public class DocumentGRIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("GR", null, documentService, uiThreadHelper, entityEventStore, messageDialogManager)
{
    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentGRDetailWindow(documentId);
}
