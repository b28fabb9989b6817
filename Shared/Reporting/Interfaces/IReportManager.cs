using System.Collections;
using Shared.Data.Entities;

namespace Reporting.Interfaces;

/// <summary>The report designer and renderer: each data source is a list of rows under the name the report uses.</summary>
public interface IReportManager
{
    Task Design(ReportFile reportFile, Dictionary<string, IEnumerable> sampleData, Func<ReportFile, Task> onSave, bool readOnly);

    Task Print(ReportFile reportFile, Dictionary<string, IEnumerable> data, string printerName, int copies);
}
