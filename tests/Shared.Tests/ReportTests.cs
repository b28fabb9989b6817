/*
 * Checks the report file service and the document printing service over a fresh database. The file
 * tests add, list, rename, duplicate and delete files, and count change events through the entity
 * event store. The printing test saves a document straight through a context and builds
 * DocumentPrintingService with a capturing report manager in place of a renderer. It then checks
 * the rows that each print hands over, by data source name.
 */
using System.Collections;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Reporting.Interfaces;
using Reporting.Services;
using Shared.Client.Services;
using Shared.Common.Dtos.Print;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events;
using Shared.Events.Interfaces;

namespace Shared.Tests;

public class ReportTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private IReportFileService Files => _db.Get<IReportFileService>();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Report_files_are_listed_by_type_without_their_content_and_each_change_is_announced()
    {
        var changes = 0;
        // Counts every change event raised for report files. Only the one AddAsync below should
        // raise one, so the reads and listings must raise none.
        _db.Get<IEntityEventStore>().RegisterHandler<EntityChangedEvent<ReportFile>>(_ => changes++);

        var added = await Files.AddAsync(new ReportFile { Name = "Etiqueta grande", ReportTypeId = "palletlabels", Content = "{HandlingUnitIdentifier}" });

        // Passing false leaves content unloaded, as the Null check shows. The listing holds the
        // added file beside the files a fresh database already has, and the expected order puts
        // the underscore-prefixed internal file last.
        var labels = await Files.GetByTypeIdAsync("palletlabels", false);
        Assert.Equal([("Etiqueta de palete", false), ("Etiqueta grande", false), ("_Etiqueta de palete", true)], labels.Select(f => (f.Name, f.IsInternal)));
        Assert.All(labels, f => Assert.Null(f.Content));
        Assert.Equal([("Documento", false), ("_Documento", true)], (await Files.GetByTypeIdAsync("documents", false)).Select(f => (f.Name, f.IsInternal)));
        // Passing true loads the content that the listing left out.
        Assert.Equal("{HandlingUnitIdentifier}", (await Files.FindByIdAsync(added.Id, true))!.Content);
        Assert.Equal(5, (await _db.Get<ReportTypeService>().GetAllAsync()).Count);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Report_files_are_renamed_duplicated_and_deleted()
    {
        var internalFile = await Files.AddAsync(new ReportFile { Name = "_Guia.txt", ReportTypeId = "documents", IsInternal = true, Content = "{Barcode}" });

        // Rename keeps the id and the content. Duplicate makes a new id, clears the internal flag
        // and keeps the type and content, as the asserts below require.
        var renamed = await Files.RenameAsync(internalFile.Id, "Guia.txt");
        var copy = await Files.DuplicateAsync(internalFile.Id, "GuiaCopia");

        var read = await Files.GetAllAsync(true);
        Assert.Equal("{Barcode}", read.Single(f => f.Id == renamed.Id && f.Name == "Guia.txt").Content);
        Assert.Contains(read, f => f.Id == copy.Id && f.Id != internalFile.Id && !f.IsInternal && f.ReportTypeId == "documents" && f.Content == "{Barcode}");

        // Deleting the copy leaves the file it was duplicated from in place.
        await Files.DeleteAsync(copy);
        Assert.Null(await Files.FindByIdAsync(copy.Id, false));
        Assert.NotNull(await Files.FindByIdAsync(internalFile.Id, false));
    }

    /// <summary>
    /// A report manager that renders nothing. Design does nothing, and Print stores each data
    /// source's rows under its name, so a later print replaces rows under the same name.
    /// </summary>
    private sealed class CapturingReportManager : IReportManager
    {
        public Dictionary<string, IEnumerable> Printed = [];

        public Task Design(ReportFile reportFile, Dictionary<string, IEnumerable> sampleData, Func<ReportFile, Task> onSave, bool readOnly) => Task.CompletedTask;

        public Task Print(ReportFile reportFile, Dictionary<string, IEnumerable> data, string printerName, int copies)
        {
            foreach (var (name, rows) in data)
                Printed[name] = rows;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Pallet_labels_carry_what_the_document_put_on_each_handling_unit_and_the_document_its_lines()
    {
        var egg = new Product { Reference = "OV-M", Name = "Ovos M" };
        HandlingUnit first = new() { HandlingUnitIdentifier = "SSCC00000001" }, second = new() { HandlingUnitIdentifier = "SSCC00000002" };
        var lot = new Lot { Code = "L2" };
        // One line of 150 is split into three allocations: 100 of L1 and 30 of L2 on the first
        // handling unit, and 20 of L2 on the second. The label quantities 130 and 20 below are
        // summed from these.
        var document = new Document
        {
            Barcode = "EX 2025/1", Date = new(2025, 3, 4), Customer = new Customer { Name = "Mercado" },
            DocumentLines = [new DocumentLine { LineNumber = 1, Product = egg, Quantity = 150, UOMId = UOM.BaseUnitId, DocumentLineAllocations = [
                new() { Product = egg, Lot = new Lot { Code = "L1" }, Quantity = 100, UOMId = UOM.BaseUnitId, DestinationHandlingUnit = first },
                new() { Product = egg, Lot = lot, Quantity = 30, UOMId = UOM.BaseUnitId, DestinationHandlingUnit = first },
                new() { Product = egg, Lot = lot, Quantity = 20, UOMId = UOM.BaseUnitId, DestinationHandlingUnit = second }]}]
        };
        // The document is saved straight through a context, bypassing the document service. Saving
        // also gives it the Id used below.
        await using (var context = _db.Get<IDbContextFactory<BackofficeDbContext>>().CreateDbContext())
        {
            context.Add(document);
            await context.SaveChangesAsync();
        }
        var renderer = new CapturingReportManager();
        // ActivatorUtilities resolves the other constructor arguments from the container and takes
        // the capturing manager as given.
        var printing = ActivatorUtilities.CreateInstance<DocumentPrintingService>(_db.Services, renderer);

        // Each print uses the first file listed for its report type.
        await printing.PrintPalletLabels(document.Id!.Value, "Zebra", (await Files.GetByTypeIdAsync("palletlabels", false))[0].Id, 1, ["SSCC00000001", "SSCC00000002"]);
        await printing.PrintDocument(document.Id!.Value, "Laser", (await Files.GetByTypeIdAsync("documents", false))[0].Id, 1);

        var labels = Assert.IsType<List<HandlingUnitPrintDto>>(renderer.Printed["PalletLabel"]);
        Assert.Equal(["SSCC00000001", "SSCC00000002"], labels.Select(l => l.HandlingUnitIdentifier));
        Assert.Equal([130m, 20m], labels.Select(l => l.Quantity));
        Assert.All(labels, l => Assert.Equal(("EX 2025/1", "Mercado"), (l.DocumentBarcode, l.CustomerName)));
        // Each label joins its lines with newlines. The first label's two lines are sorted so the
        // check does not depend on their order.
        Assert.Equal(["OV-M  Ovos M  Lote L1  100 UN", "OV-M  Ovos M  Lote L2  30 UN"], labels[0].Lines.Split('\n').Order());
        Assert.Equal("OV-M  Ovos M  Lote L2  20 UN", labels[1].Lines);
        var page = Assert.Single(Assert.IsType<List<DocumentPrintDto>>(renderer.Printed["Document"]));
        // The document page lists the line once, with its full 150.
        Assert.Equal(("EX 2025/1", "Mercado", "OV-M  Ovos M  150 UN"), (page.Barcode, page.CustomerName, page.Lines));
    }
}
