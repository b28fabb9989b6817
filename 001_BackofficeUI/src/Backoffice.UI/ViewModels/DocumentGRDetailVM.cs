namespace Backoffice.UI.ViewModels;

/// <summary>The transport guide screen for delivery guides (type "GR").</summary>
public class DocumentGRDetailVM(Guid? documentId = null) : DocumentGTDetailVM(documentId)
{
    protected override string DocumentTypeCode => "GR";
}
