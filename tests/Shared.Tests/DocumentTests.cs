/*
 * Tests document saving through IDocumentService: per-type barcode numbering, line numbering,
 * allocations carrying lots and handling units, duplication, next and previous navigation, status
 * mappings, the validator, and how a line change reaches DocumentModel. It also checks that the
 * terminal named in the UI's appsettings.json has a series and stock locations. The internal
 * static helpers (AddProductAsync, NewDocument, Line) and the Pavilion and Warehouse ids are
 * imported by the guide, inventory and order-shipment tests with "using static", so a change to
 * them affects those classes too. Documents are built either as plain entities or as models
 * converted with GetEntity before saving.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Shared.Client.Managers;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data;
using Shared.Data.Configurations;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Interfaces;
using Shared.Util;

namespace Shared.Tests;

public class DocumentTests : IDisposable
{
    /// <summary>
    /// Fixed location ids that the tests expect to exist in a fresh database. InventoryTests reads
    /// their names back as "Pavilhão 1" and "Armazém".
    /// </summary>
    internal static readonly Guid Pavilion = new("00000013-0000-0000-0000-000000000002");
    internal static readonly Guid Warehouse = new("00000013-0000-0000-0000-000000000003");

    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The product is saved through its own short-lived context, so it is committed before any
    /// document refers to it. Afterwards UOM is set to a new object that holds only the base unit's
    /// id. Code that reads product.UOM then gets a unit instead of null, and the context has
    /// already saved, so this assignment is never written.
    /// </summary>
    internal static async Task<Product> AddProductAsync(TestDatabase db, string reference, Guid productTypeId)
    {
        await using var context = await db.Get<IDbContextFactory<BackofficeDbContext>>().CreateDbContextAsync();
        var product = new Product { Id = Guid.NewGuid(), Reference = reference, Name = reference, ProductTypeId = productTypeId, UOMId = UOM.BaseUnitId };
        context.Add(product);
        await context.SaveChangesAsync();
        product.UOM = new UOM { Id = UOM.BaseUnitId };
        return product;
    }

    /// <summary>
    /// Type and status ids come from static configuration rather than from the database, so no
    /// service call is needed. Single throws for a type code that is not configured. With no lines,
    /// DocumentLines is an empty list.
    /// </summary>
    internal static Document NewDocument(string typeCode, string statusCode, params DocumentLine[] lines) => new()
    {
        Date = DateTime.Today,
        DocumentTypeId = DocumentTypeConfiguration.Types.Single(t => t.Code == typeCode).Id,
        DocumentStatusId = DocumentStatusConfiguration.IdOf(statusCode),
        SeriesId = SeriesConfiguration.DefaultId,
        DocumentLines = [.. lines],
    };

    /// <summary>
    /// The line quantity is the sum of its allocations. A line built with no allocations therefore
    /// has quantity 0, and the order test sets it afterwards.
    /// </summary>
    internal static DocumentLine Line(Product product, params DocumentLineAllocation[] allocations) =>
        new() { Product = product, UOMId = UOM.BaseUnitId, Quantity = allocations.Sum(a => a.Quantity), DocumentLineAllocations = [.. allocations] };

    /// <summary>
    /// Unlike NewDocument, this loads the series, the type and the draft status as entities,
    /// because the model holds navigation objects rather than ids.
    /// </summary>
    private async Task<DocumentModel> NewModelAsync(string typeCode)
    {
        var series = await _db.Get<ISeriesService>().FindByIdAsync(SeriesConfiguration.DefaultId);
        var type = await _db.Get<IDocumentTypeService>().FindByCodeAsync(typeCode);
        var draft = await _db.Get<IDocumentStatusService>().FindByCodeAsync("draft");
        return new DocumentModel { Date = DateTime.Today, DocumentType = type, DocumentStatus = draft, Series = series };
    }

    /// <summary>
    /// Every pallet line gets one allocation of 30 on a handling unit with identifier "PAL0001" and
    /// counter 1. The first test shows that the second document's pallet is stored as PAL0002, so
    /// the identifier given here is not kept as written.
    /// </summary>
    private static DocumentLineModel PalletLine(Product product, string lotCode)
    {
        var line = new DocumentLineModel { Product = product };
        line.DocumentLineAllocations.Add(new DocumentLineAllocationModel
        {
            Product = product, Quantity = 30, UOM = line.UOM, Lot = new Lot { Code = lotCode, Product = product },
            DestinationHandlingUnit = new HandlingUnit { HandlingUnitIdentifier = "PAL0001", Counter = 1 },
        });
        return line;
    }

    [Fact]
    public async Task A_document_with_lines_and_allocations_is_saved_numbered_and_reloaded()
    {
        var service = _db.Get<IDocumentService>();
        var egg = await AddProductAsync(_db, "OVO", ProductType.GradedEggId);
        var first = await NewModelAsync("GT");
        first.DocumentLines.Add(PalletLine(egg, "L1"));
        first.DocumentLines.Add(new DocumentLineModel { DocumentLineType = DocumentLineType.Informative, Description = "Nota" });
        var second = await NewModelAsync("GT");
        second.DocumentLines.Add(PalletLine(egg, "L2"));

        // Two GT documents saved one after the other get consecutive barcodes in the same type and
        // series.
        var saved = await service.SaveDocumentAsync(first.GetEntity());
        var next = await service.SaveDocumentAsync(second.GetEntity());
        var loaded = await service.FindByIdAsync(saved.Id!.Value, DocumentUtil.DocumentEXIncludes);

        Assert.Equal(("GTA000001", "GTA000002"), (loaded!.Barcode, next.Barcode));
        // Line numbers start at 1 and follow list order, and the informative line has no product.
        Assert.Equal([(1, "OVO"), (2, null)], loaded.DocumentLines!.Select(l => (l.LineNumber, l.Product?.Reference)));
        var allocation = Assert.Single(loaded.DocumentLines![0].DocumentLineAllocations!);
        Assert.Equal((30m, "L1", "PAL0001", UOM.BaseUnitId), (allocation.Quantity, allocation.Lot!.Code, allocation.DestinationHandlingUnit!.HandlingUnitIdentifier, allocation.UOMId!.Value));
        Assert.Equal("PAL0002", next.DocumentLines![0].DocumentLineAllocations![0].DestinationHandlingUnit!.HandlingUnitIdentifier);
        // Navigation stays within one type and series. Next of the first is the second, previous
        // of the second is the first, and next of the last is null.
        Assert.Equal(next.Id, (await service.GetNextAsync(loaded.DocumentTypeId!.Value, SeriesConfiguration.DefaultId, saved.Id.Value))?.Id);
        Assert.Equal(saved.Id, (await service.GetPreviousAsync(loaded.DocumentTypeId!.Value, SeriesConfiguration.DefaultId, next.Id!.Value))?.Id);
        Assert.Null(await service.GetNextAsync(loaded.DocumentTypeId!.Value, SeriesConfiguration.DefaultId, next.Id!.Value));
    }

    [Fact]
    public async Task A_duplicated_document_is_saved_as_a_new_one_with_new_lines()
    {
        var service = _db.Get<IDocumentService>();
        var model = await NewModelAsync("MS");
        model.DocumentLines.Add(PalletLine(await AddProductAsync(_db, "OVO", ProductType.GradedEggId), "L1"));
        var original = await service.SaveDocumentAsync(model.GetEntity());

        // The reloaded document is copied through the model. Clearing its Id makes the save insert
        // a new document, numbered MSA000002.
        var copy = new DocumentModel((await service.FindByIdAsync(original.Id!.Value, DocumentUtil.DocumentEXIncludes))!).GetEntity();
        copy.Id = null;
        var duplicate = await service.SaveDocumentAsync(copy);

        Assert.Equal("MSA000002", duplicate.Barcode);
        // Each document keeps exactly one line, so the copy's lines are inserted as new rows and
        // are not moved away from the original.
        Assert.Single((await service.FindByIdAsync(original.Id.Value, "DocumentLines"))!.DocumentLines!);
        Assert.Single((await service.FindByIdAsync(duplicate.Id!.Value, "DocumentLines"))!.DocumentLines!);
    }

    [Fact]
    public async Task The_terminal_of_the_settings_has_a_series_and_stock_locations_in_its_building()
    {
        // The settings file is found by a path relative to the test output directory, so this test
        // depends on the repository layout. SessionManager takes TerminalId from this
        // configuration.
        var settings = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../001_BackofficeUI/src/appsettings.json"))).Build();

        var session = new SessionManager(_db.Get<IDbContextFactory<BackofficeDbContext>>(), settings);

        var terminal = await _db.Get<ITerminalService>().FindByIdAsync(session.TerminalId!.Value);
        Assert.NotNull(await _db.Get<ISeriesService>().FindByIdAsync(terminal!.SeriesId!.Value));
        // At least one stock-holding location must sit under the terminal's own location.
        Assert.NotEmpty(await _db.Get<ILocationService>().GetAllAsync(new LocationFilter { HasStock = true, ParentId = terminal.LocationId }));
    }

    [Fact]
    public void A_change_in_a_line_reaches_the_document_with_the_line_as_sender()
    {
        // IsChanged is cleared after construction, so the assertion below shows that the line
        // change set it.
        var document = new DocumentModel(new Document { DocumentLines = [new DocumentLine()] }) { IsChanged = false };
        object? sender = null;
        // Records the sender so the test can check it is the line itself and not the document.
        document.DocumentLinePropertyChanged += (s, _) => sender = s;

        document.DocumentLines[0].Quantity = 5;

        Assert.Same(document.DocumentLines[0], sender);
        Assert.True(document.IsChanged);
    }

    [Fact]
    public async Task Each_document_type_starts_in_one_selectable_status_and_can_be_finished_and_canceled()
    {
        var mappingService = _db.Get<IDocumentTypeDocumentStatusMappingService>();
        foreach (var type in await _db.Get<IDocumentTypeService>().GetAllAsync())
        {
            // Loading the DocumentStatus navigation lets the pattern checks below read the status
            // code.
            var mappings = await mappingService.GetByDocumentTypeIdAsync(type.Id!.Value, ["DocumentStatus"]);

            // Each document type needs exactly one initial mapping, and that mapping must be
            // selectable.
            Assert.True(Assert.Single(mappings, m => m.IsInitial).CanBeSelected);
            Assert.Contains(mappings, m => m is { DocumentStatus.Code: "finished", IsFinal: true, CanBeSelected: true });
            Assert.Contains(mappings, m => m is { DocumentStatus.Code: "canceled", IsFinal: true });
            // Assert.Equal compares the two sequences element by element, so the mappings must
            // already come back sorted by SortOrder.
            Assert.Equal(mappings.OrderBy(m => m.SortOrder), mappings);
        }
    }

    /// <summary>
    /// Each row leaves out one field, so the test checks each field's own message but not which
    /// check runs first.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, null)]
    [InlineData(false, true, true, "O tipo de documento é obrigatório")]
    [InlineData(true, false, true, "A série é obrigatória")]
    [InlineData(true, true, false, "O estado do documento é obrigatório")]
    public void Validator_requires_type_series_and_status(bool type, bool series, bool status, string? reason)
    {
        var document = new Document
        {
            DocumentTypeId = type ? Guid.NewGuid() : null,
            SeriesId = series ? Guid.NewGuid() : null,
            DocumentStatus = status ? new DocumentStatus { Code = "draft" } : null,
        };

        var result = new DocumentValidator().Validate(document);

        // Comparing as a tuple checks validity and reason together, so a valid result must also
        // have a null Reason.
        Assert.Equal((reason == null, reason), (result.IsValid, result.Reason));
    }
}
