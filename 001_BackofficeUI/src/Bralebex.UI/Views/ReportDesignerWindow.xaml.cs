// Stand-in for the report designer (a host program not rebuilt here): the report's text in an editable box, beside it each data source with its {Field} placeholders and sample values.
using System.Collections;
using System.Windows;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

public partial class ReportDesignerWindow : BackofficeWindow
{
    private readonly ReportFile _reportFile;
    private readonly Func<ReportFile, Task> _onSave;

    public ReportDesignerWindow(ReportFile reportFile, Dictionary<string, IEnumerable> sampleData, Func<ReportFile, Task> onSave, bool readOnly)
    {
        InitializeComponent();
        _reportFile = reportFile;
        _onSave = onSave;
        Title = reportFile.Name;
        ContentBox.Text = reportFile.Content;
        ContentBox.IsReadOnly = readOnly;
        SaveButton.IsEnabled = !readOnly;
        SampleDataBox.Text = string.Join("\n\n", sampleData.Select(source => source.Key + "\n" + string.Join("\n",
            (source.Value.GetType().GetGenericArguments().FirstOrDefault()?.GetProperties() ?? [])
                .Select(p => $"{{{p.Name}}}" + string.Concat(source.Value.Cast<object>().Select(row => $"  {p.GetValue(row)}"))))));
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        _reportFile.Content = ContentBox.Text;
        await _onSave(_reportFile);
    }
}
