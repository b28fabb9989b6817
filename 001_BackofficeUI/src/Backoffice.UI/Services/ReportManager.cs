// Stand-in for the report designer and renderer, host programs that are not rebuilt here: a report is plain text with {Field} placeholders,
// designed in ReportDesignerWindow and printed as that text, filled with each data row's fields, one page per row.
using System.Collections;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Backoffice.UI.Views;
using Reporting.Interfaces;
using Shared.Data.Entities;

namespace Backoffice.UI.Services;

public class ReportManager : IReportManager
{
    public Task Design(ReportFile reportFile, Dictionary<string, IEnumerable> sampleData, Func<ReportFile, Task> onSave, bool readOnly)
    {
        new ReportDesignerWindow(reportFile, sampleData, onSave, readOnly).ShowDialog();
        return Task.CompletedTask;
    }

    public Task Print(ReportFile reportFile, Dictionary<string, IEnumerable> data, string printerName, int copies)
    {
        var dialog = new PrintDialog { PrintQueue = PrintingService.GetPrintQueues().First(q => q.FullName == printerName) };
        var document = new FlowDocument { FontFamily = new FontFamily("Consolas"), PageWidth = dialog.PrintableAreaWidth, PageHeight = dialog.PrintableAreaHeight, ColumnWidth = double.PositiveInfinity };
        foreach (var row in data.Values.SelectMany(rows => rows.Cast<object>()))
            for (var copy = 0; copy < copies; copy++)
                document.Blocks.Add(new Paragraph(new Run(Fill(reportFile.Content ?? "", row))) { BreakPageBefore = document.Blocks.Count > 0 });
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, reportFile.Name);
        return Task.CompletedTask;
    }

    private static string Fill(string template, object row) => Regex.Replace(template, @"\{(\w+)\}", m =>
        row.GetType().GetProperty(m.Groups[1].Value) is { } property
            ? property.GetValue(row) switch { DateTime date => date.ToShortDateString(), var value => $"{value}" }
            : m.Value);
}
