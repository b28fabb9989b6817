/*
 * Index of "EC" documents; it passes the Customer property's name to the base.
 */
using System.Windows;
using Backoffice.UI.Views;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public class DocumentECIndexVM(IDocumentService documentService, IUIThreadHelper uiThreadHelper, IEntityEventStore entityEventStore,
    IMessageDialogManager messageDialogManager)
    : DocumentIndexVM("EC", nameof(Document.Customer), documentService, uiThreadHelper, entityEventStore, messageDialogManager)
{
    public Window? Window { get; set; }

    /// <summary>
    /// The initializer runs after the window's constructor, so Window replaces any owner set there;
    /// a null Window leaves it without one.
    /// </summary>
    protected override Window CreateDetailWindow(Guid? documentId) => new DocumentECDetailWindow(documentId) { Owner = Window };
}
