using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

/// <summary>The supplier returns (DF). They are made from a finished receipt, so new opens the receipts and a return opens in the receipt screen.</summary>
public class DocumentDFIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("DF", nameof(Document.Supplier), documentService, uiThreadHelper, entityEventStore, messageDialogManager)
{
    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentRMDetailWindow(documentId);
}
