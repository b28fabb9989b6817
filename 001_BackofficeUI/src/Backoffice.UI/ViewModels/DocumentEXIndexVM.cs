/*
 * Index of "EX" documents; it passes the Customer property's name to the base and opens each in a
 * DocumentEXDetailWindow, with no owner set here.
 */
using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public class DocumentEXIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("EX", nameof(Document.Customer), documentService, uiThreadHelper, entityEventStore, messageDialogManager)
{
    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentEXDetailWindow(documentId);
}
