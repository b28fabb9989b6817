using System.Printing;
using Reporting.Interfaces;

namespace Backoffice.UI.Services;

/// <summary>The printers of this workstation: its local and connected print queues.</summary>
public class PrintingService : IPrintingService
{
    public static IEnumerable<PrintQueue> GetPrintQueues()
        => new LocalPrintServer().GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);

    public IEnumerable<string> GetPrinters() => GetPrintQueues().Select(q => q.FullName).ToList();
}
