/*
 * A report template; Content stays null when ReportFileService reads without content, and
 * DuplicateAsync does not carry IsInternal over to a copy.
 */
using Shared.Data.Common;

namespace Shared.Data.Entities;

public class ReportFile : IEntity
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ReportTypeId { get; set; } = string.Empty;
    public ReportType? ReportType { get; set; }
    public bool IsInternal { get; set; }
    public string? Content { get; set; }
}
