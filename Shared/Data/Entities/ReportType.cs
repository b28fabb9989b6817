/*
 * A report type keyed by a string Id, which ReportFile.ReportTypeId refers to.
 */
namespace Shared.Data.Entities;

public class ReportType
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
