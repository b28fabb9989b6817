using Shared.Client.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

/// <summary>Picks lines of a confirmed customer order of the series and customer.</summary>
public class DocumentECSearchVM(Guid seriesId, Guid customerId, Dictionary<Guid, List<Guid>> excludedLineIds, IDocumentService documentService, IMessageDialogManager messageDialogManager)
    : OrderSearchVM(documentService.GetOrdersToShipAsync(seriesId, customerId), excludedLineIds, messageDialogManager);
