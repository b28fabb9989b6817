/*
 * Links a document status to a document type, with its position in SortOrder and flags for the
 * initial status, the final status, editing and selection.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class DocumentTypeDocumentStatusMapping : IEntity
{
    public Guid? Id { get; set; }
    public Guid? DocumentTypeId { get; set; }
    public DocumentType? DocumentType { get; set; }
    public Guid? DocumentStatusId { get; set; }
    public DocumentStatus? DocumentStatus { get; set; }
    public int SortOrder { get; set; }
    public bool IsInitial { get; set; }
    public bool IsFinal { get; set; }
    public bool AllowEdit { get; set; }
    public bool CanBeSelected { get; set; }
}
