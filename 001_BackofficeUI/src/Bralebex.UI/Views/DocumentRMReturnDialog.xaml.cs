using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

/// <summary>Stand-in with the constructor the MS and RM screens use; the RM return dialog of branch supplierdocs (same path) replaces it.</summary>
public class DocumentRMReturnDialog : BackofficeWindow
{
    public DocumentRMReturnDialog(Document document)
    {
        Title = "Devolução " + document.Barcode;
    }
}
