/*
 * Lists the names of the printers that can be printed to.
 */
namespace Reporting.Interfaces;

public interface IPrintingService
{
    IEnumerable<string> GetPrinters();
}
