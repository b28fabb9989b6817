using Reporting.Interfaces;
using Reporting.Services;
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
        _db.Get<IEntityEventStore>().RegisterHandler<EntityChangedEvent<ReportFile>>(_ => changes++);

        var added = await Files.AddAsync(new ReportFile { Name = "Etiqueta grande", ReportTypeId = "palletlabels", Content = "{HandlingUnitIdentifier}" });

        var labels = await Files.GetByTypeIdAsync("palletlabels", false);
        Assert.Equal(["Etiqueta de palete", "Etiqueta grande"], labels.Select(f => f.Name));
        Assert.All(labels, f => Assert.Null(f.Content));
        Assert.Equal(["Documento"], (await Files.GetByTypeIdAsync("documents", false)).Select(f => f.Name));
        Assert.Equal("{HandlingUnitIdentifier}", (await Files.FindByIdAsync(added.Id, true))!.Content);
        Assert.Equal(5, (await _db.Get<ReportTypeService>().GetAllAsync()).Count);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Report_files_are_renamed_duplicated_and_deleted()
    {
        var internalFile = await Files.AddAsync(new ReportFile { Name = "_Guia.txt", ReportTypeId = "documents", IsInternal = true, Content = "{Barcode}" });

        var renamed = await Files.RenameAsync(internalFile.Id, "Guia.txt");
        var copy = await Files.DuplicateAsync(internalFile.Id, "GuiaCopia");

        var read = await Files.GetAllAsync(true);
        Assert.Equal("{Barcode}", read.Single(f => f.Id == renamed.Id && f.Name == "Guia.txt").Content);
        Assert.Contains(read, f => f.Id == copy.Id && f.Id != internalFile.Id && !f.IsInternal && f.ReportTypeId == "documents" && f.Content == "{Barcode}");

        await Files.DeleteAsync(copy);
        Assert.Null(await Files.FindByIdAsync(copy.Id, false));
        Assert.NotNull(await Files.FindByIdAsync(internalFile.Id, false));
    }
}
