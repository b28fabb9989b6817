/*
 * Print dialog for one document. The user picks a printer and a non-internal report of type
 * "documents", and DocumentPrintingService prints the document with them.
 */
using System.Windows;
using Reporting.Interfaces;
using Shared.Client.Services;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views.Dialogs;

public partial class DocumentPrintDialog : BackofficeWindow
{
    private readonly Guid _documentId;

    public DocumentPrintDialog(Guid documentId)
    {
        InitializeComponent();
        _documentId = documentId;
        // Printers are read synchronously in the constructor, while reports load asynchronously
        // once the window is shown.
        PrinterBox.ItemsSource = ServiceLocator.GetRequiredService<IPrintingService>().GetPrinters();
        Loaded += async (_, _) => ReportBox.ItemsSource =
            (await ServiceLocator.GetRequiredService<IReportFileService>().GetByTypeIdAsync("documents", false)).Where(r => !r.IsInternal).ToList();
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        // If a printer or a report is missing from the selection, the click does nothing.
        if (PrinterBox.SelectedItem is not string printer || ReportBox.SelectedItem is not ReportFile report)
            return;
        await ServiceLocator.GetRequiredService<DocumentPrintingService>().PrintDocument(_documentId, printer, report.Id, 1);
        // The dialog closes only after printing has completed.
        DialogResult = true;
    }
}
