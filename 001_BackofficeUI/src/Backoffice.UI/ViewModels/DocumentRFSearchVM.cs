using Shared.Client.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

/// <summary>Picks lines of a confirmed supplier order of the series and supplier.</summary>
public class DocumentRFSearchVM(Guid seriesId, Guid supplierId, Dictionary<Guid, List<Guid>> excludedLineIds, IDocumentService documentService, IMessageDialogManager messageDialogManager)
    : OrderSearchVM(documentService.GetOrdersToReceiveAsync(seriesId, supplierId), excludedLineIds, messageDialogManager);
