/*
 * Lists the names of this machine's local and connected printers.
 */
using System.Printing;
using Reporting.Interfaces;

namespace Backoffice.UI.Services;

/// <summary>The printers of this workstation: its local and connected print queues.</summary>
public class PrintingService : IPrintingService
{
    public static PrintQueueCollection GetPrintQueues(PrintServer printServer)
        => printServer.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);

    public IEnumerable<string> GetPrinters()
    {
        using var printServer = new LocalPrintServer();
        using var queues = GetPrintQueues(printServer);
        // Each queue is disposed after its name is read. ToList runs the query before the queue
        // collection and the print server are disposed.
        return queues.Select(q => { using (q) return q.FullName; }).ToList();
    }
}
