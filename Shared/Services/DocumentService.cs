/*
 * Manages documents with their lines and allocations, and turns finished documents into stock
 * movements. SaveDocumentAsync numbers a new document, renumbers lines, creates new lots and
 * pallets, saves through the shared SaveAsync and then rewrites the movements;
 * SetDocumentStatusAsync does the same rewrite after a status change, so after either call the
 * movements match the status. Open-order and return queries read lines of other documents that
 * point back through OriginDocumentLineId, counting only documents whose status is not canceled.
 * Methods open their own context from the factory for each piece of work, so entities read in one
 * call are not tracked by another.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Shared.Data;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Data.ValueObjects;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

public class DocumentService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore, ILotService lotService, IHandlingUnitService handlingUnitService)
    : EntityService<Document>(contextFactory, entityEventStore), IDocumentService
{
    /// <summary>
    /// Status code under which a document has a stock effect; return documents are created directly
    /// in it.
    /// </summary>
    public const string FinishedCode = "finished";

    /// <summary>
    /// Lists and text searches go by Barcode, which SaveDocumentAsync builds from type, series and
    /// number.
    /// </summary>
    protected override string OrderKey => nameof(Document.Barcode);

    protected override string[] SearchFields => [nameof(Document.Barcode)];

    public override async Task<Document?> FindByIdAsync(Guid id, params string[]? includes)
    {
        var document = await base.FindByIdAsync(id, includes);
        // Lines are sorted in place by LineNumber, since an include does not guarantee their
        // order.
        document?.DocumentLines?.Sort((a, b) => a.LineNumber.CompareTo(b.LineNumber));
        return document;
    }

    /// <summary>The documents of the filter's Ids (none for an empty list), all without one.</summary>
    public async Task<List<Document>> GetAllAsync(string[]? includes = null, DocumentFilter? filter = null)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = Include(context.Set<Document>(), includes);
        // A null filter or null Ids skips this; an empty list matches no document.
        if (filter?.Ids is { } ids)
            query = query.Where(d => ids.Contains(d.Id!.Value));
        return await query.OrderBy(d => d.Barcode).ToListAsync();
    }

    /// <summary>The confirmed customer orders (EC) of the series and customer, each with its product lines that no document in force has taken yet; orders with none left are left out.</summary>
    public Task<List<Document>> GetOrdersToShipAsync(Guid seriesId, Guid customerId) => GetOpenOrdersAsync("EC", seriesId, d => d.CustomerId == customerId);

    /// <summary>The confirmed supplier orders (RF) of the series and supplier, each with its product lines that no document in force has taken yet.</summary>
    public Task<List<Document>> GetOrdersToReceiveAsync(Guid seriesId, Guid supplierId) => GetOpenOrdersAsync("RF", seriesId, d => d.SupplierId == supplierId);

    private async Task<List<Document>> GetOpenOrdersAsync(string typeCode, Guid seriesId, Expression<Func<Document, bool>> party)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Still a query, not run here: Ids of documents whose status is not canceled, used below
        // as a subquery.
        var inForce = context.Set<Document>().Where(d => d.DocumentStatus!.Code != "canceled").Select(d => d.Id);
        // Every order line already referenced by a line of a document in force; a line taken only
        // by a canceled document is free again, so if order line L was copied into a shipment
        // later canceled, L shows as open once more.
        var taken = await context.Set<DocumentLine>().Where(l => l.OriginDocumentLineId != null && inForce.Contains(l.DocumentId))
            .Select(l => l.OriginDocumentLineId!.Value).ToListAsync();
        // Lines come with product and unit loaded; party narrows to the one customer or supplier.
        var orders = await Include(context.Set<Document>(), ["DocumentLines.Product", "DocumentLines.UOM"]).Where(party)
            .Where(d => d.DocumentType!.Code == typeCode && d.DocumentStatus!.Code == "confirmed" && d.SeriesId == seriesId)
            .OrderBy(d => d.Number).ToListAsync();
        // Keeps only lines with a product that are not taken, ordered by line number; this
        // replaces the loaded list on each order.
        foreach (var order in orders)
            order.DocumentLines = order.DocumentLines!.Where(l => l.ProductId != null && !taken.Contains(l.Id!.Value)).OrderBy(l => l.LineNumber).ToList();
        // An order whose lines were all taken or had no product is left out.
        return orders.Where(d => d.DocumentLines!.Count > 0).ToList();
    }

    /// <summary>What is left to return of each allocation of the document (by allocation Id): what it received less what DF documents in force already returned of its line, lot and pallet.</summary>
    public async Task<Dictionary<Guid, decimal>> GetReturnableQuantitiesAsync(Guid documentId)
        => await ReturnableAsync((await FindByIdAsync(documentId, "DocumentLines.DocumentLineAllocations"))!);

    private async Task<Dictionary<Guid, decimal>> ReturnableAsync(Document document)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Only return documents, type DF, whose status is not canceled count as having returned
        // anything.
        var inForce = context.Set<Document>().Where(d => d.DocumentType!.Code == "DF" && d.DocumentStatus!.Code != "canceled").Select(d => d.Id);
        // Flattens each allocation of the return lines that point back at this document, keeping
        // origin line, lot, source pallet and quantity.
        var returned = await context.Set<DocumentLine>().Where(l => l.OriginDocumentId == document.Id && inForce.Contains(l.DocumentId))
            .SelectMany(l => l.DocumentLineAllocations!, (l, a) => new { l.OriginDocumentLineId, a.LotId, a.OriginHandlingUnitId, a.Quantity }).ToListAsync();
        // A return allocation counts against a received one when it has the same origin line and
        // lot and its origin pallet is the receipt's destination pallet; received 100 on line A,
        // lot L, pallet P, with earlier returns of 30 and 20 from A, L, P, leaves 50.
        return document.DocumentLines!.SelectMany(l => l.DocumentLineAllocations!, (l, a) => (l, a)).ToDictionary(x => x.a.Id!.Value, x => x.a.Quantity
            - returned.Where(r => r.OriginDocumentLineId == x.l.Id && r.LotId == x.a.LotId && r.OriginHandlingUnitId == x.a.DestinationHandlingUnitId).Sum(r => r.Quantity));
    }

    /// <summary>
    /// Records quantities of the document's allocations (by allocation Id) back to its supplier as a finished DF document, which takes them out of
    /// where they were put in: each from its allocation's destination location and pallet.
    /// </summary>
    public async Task<Document> ReturnToSupplierAsync(Guid documentId, Dictionary<Guid, decimal> quantities)
    {
        // An unknown documentId makes this null, and the following steps then throw.
        var document = (await FindByIdAsync(documentId, "DocumentLines.DocumentLineAllocations"))!;
        var returnable = await ReturnableAsync(document);
        // Each allocation is checked; one missing from quantities counts as 0 and passes, and keys
        // that are not allocations of this document are ignored. With 50 left, asking 60 or -1
        // throws while 0 or 50 passes.
        if (returnable.Any(r => quantities.GetValueOrDefault(r.Key) is var q && (q < 0 || q > r.Value)))
            throw new InvalidOperationException("A quantidade a devolver tem de estar entre zero e o que falta devolver do recebido.");

        // One return line per received line, copying product, packaging and unit and pointing back
        // at the document and line, which ReturnableAsync matches on later; only allocations with
        // a positive quantity are kept, each taking stock from where the receipt put it, its
        // destination location (or the document's) and its destination pallet.
        var lines = document.DocumentLines!.Select(l => new DocumentLine
        {
            ProductId = l.ProductId, ProductPackagingId = l.ProductPackagingId, UOMId = l.UOMId,
            OriginDocumentId = documentId, OriginDocumentLineId = l.Id, OriginDocumentLineNumber = l.LineNumber,
            DocumentLineAllocations = l.DocumentLineAllocations!.Where(a => quantities.GetValueOrDefault(a.Id!.Value) > 0).Select(a => new DocumentLineAllocation
            {
                ProductId = a.ProductId ?? l.ProductId, LotId = a.LotId, UOMId = a.UOMId ?? l.UOMId, Quantity = quantities[a.Id!.Value],
                OriginLocationId = a.DestinationLocationId ?? document.DestinationLocationId, OriginHandlingUnitId = a.DestinationHandlingUnitId,
            }).ToList(),
        }).Where(l => l.DocumentLineAllocations!.Count > 0).ToList();
        // Lines left without allocations are dropped; if all are, no positive quantity was asked
        // for.
        if (lines.Count == 0)
            throw new InvalidOperationException("Indique as quantidades a devolver.");
        // Each line's quantity is the sum of its allocations, so 30 and 20 give 50.
        lines.ForEach(l => l.Quantity = l.DocumentLineAllocations!.Sum(a => a.Quantity));

        // This context only looks up the DF type and finished status Ids; FirstAsync throws if
        // either code is missing.
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Created finished, so SaveDocumentAsync writes its stock movements at once; stock leaves
        // from the receipt's destination location.
        return await SaveDocumentAsync(new Document
        {
            Date = DateTime.Today,
            DocumentTypeId = await context.Set<DocumentType>().Where(t => t.Code == "DF").Select(t => t.Id).FirstAsync(),
            DocumentStatusId = await context.Set<DocumentStatus>().Where(s => s.Code == FinishedCode).Select(s => s.Id).FirstAsync(),
            SeriesId = document.SeriesId, SupplierId = document.SupplierId, OriginLocationId = document.DestinationLocationId,
            DocumentLines = lines,
        });
    }

    public async Task<PaginatedResult<Document>> GetPaginatedByTypeAsync(string documentTypeCode, int page, int pageSize, string? searchQuery, List<OrderCriterion<Document>> orderCriteria, string[]? includes = null)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Includes and text search come first, then the type code narrows the set; the criteria
        // order the page.
        var query = Search(Include(context.Set<Document>(), includes), searchQuery).Where(d => d.DocumentType!.Code == documentTypeCode);
        return await PaginateAsync(Order(query, orderCriteria), page, pageSize);
    }

    public Task<Document?> GetFirstAsync(Guid documentTypeId, Guid seriesId) => StepAsync(documentTypeId, seriesId, null, true);

    public Task<Document?> GetLastAsync(Guid documentTypeId, Guid seriesId) => StepAsync(documentTypeId, seriesId, null, false);

    public Task<Document?> GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentDocumentId) => StepAsync(documentTypeId, seriesId, currentDocumentId, true);

    public Task<Document?> GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentDocumentId) => StepAsync(documentTypeId, seriesId, currentDocumentId, false);

    /// <summary>In number order within the type and series: the first (forward) or last document, after or before the current one when given.</summary>
    private async Task<Document?> StepAsync(Guid documentTypeId, Guid seriesId, Guid? currentDocumentId, bool forward)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = context.Set<Document>().Where(d => d.DocumentTypeId == documentTypeId && d.SeriesId == seriesId);
        if (currentDocumentId != null)
        {
            // An unknown current Id gives the default number 0, so next finds the lowest number
            // above 0 and previous the highest below 0.
            var number = await context.Set<Document>().Where(d => d.Id == currentDocumentId).Select(d => d.Number).FirstOrDefaultAsync();
            // Strictly greater or smaller, so other documents with the same number as the current
            // one are skipped.
            query = forward ? query.Where(d => d.Number > number) : query.Where(d => d.Number < number);
        }
        // Ascending forward, descending otherwise, taking the first row: numbers 3, 5, 8 with
        // current 5 give 8 forward and 3 backward, and null when nothing is left.
        return await (forward ? query.OrderBy(d => d.Number) : query.OrderByDescending(d => d.Number)).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Saves the document with its lines and allocations. A new document takes the next number of its type and series, and new lines are
    /// saved as new with their allocations; lines are numbered in order; new lots and pallets are created; the stock movements follow the status.
    /// </summary>
    public async Task<Document> SaveDocumentAsync(Document document)
    {
        // When DocumentLines is set this is the same list, so the numbering below shows in the
        // caller's document.
        var lines = document.DocumentLines ?? [];
        // This context serves only numbering, lots and pallets and is disposed before the document
        // itself is saved.
        await using (var context = await ContextFactory.CreateDbContextAsync())
        {
            // An existing document's movements are deleted at once by ExecuteDeleteAsync, outside
            // any SaveChanges.
            if (document.Id != null)
                await context.Set<StockMovement>().Where(m => m.DocumentId == document.Id).ExecuteDeleteAsync();
            else
            {
                // The next number is the highest in the same type and series plus one; the
                // nullable cast lets MaxAsync give null on no rows, so the first document gets 1
                // and one after 41 gets 42.
                document.Number = (await context.Set<Document>().Where(d => d.DocumentTypeId == document.DocumentTypeId && d.SeriesId == document.SeriesId)
                    .MaxAsync(d => (int?)d.Number) ?? 0) + 1;
                var typeCode = await context.Set<DocumentType>().Where(t => t.Id == document.DocumentTypeId).Select(t => t.Code).FirstAsync();
                var seriesCode = await context.Set<Series>().Where(s => s.Id == document.SeriesId).Select(s => s.Code).FirstAsync();
                // Type code, series code and the number padded to at least six digits: type EC,
                // series A and number 42 give ECA000042, while numbers above 999999 just grow
                // longer.
                document.Barcode = $"{typeCode}{seriesCode}{document.Number:D6}";
            }

            // Lines are numbered 1, 2, 3 in list order, whatever they held before.
            for (var i = 0; i < lines.Count; i++)
            {
                lines[i].LineNumber = i + 1;
                // For a new document every line loses its Id, so lines copied from another
                // document are saved as new ones.
                if (document.Id == null)
                    lines[i].Id = null;
                // Allocations of a line without Id lose theirs too, so a new line carries no
                // allocation Id of another line.
                foreach (var allocation in lines[i].DocumentLineAllocations ?? [])
                    if (lines[i].Id == null)
                        allocation.Id = null;
            }

            var allocations = lines.SelectMany(l => l.DocumentLineAllocations ?? []).ToList();
            // Distinct drops repeats of the same Lot object, so each one is saved once before the
            // document refers to it.
            foreach (var lot in allocations.Select(a => a.Lot).OfType<Lot>().Distinct())
                await SaveLotAsync(context, lot);

            // Only new pallets, destination handling units without Id, are handled, grouped by
            // identifier so allocations sharing one identifier end up on one pallet; existing
            // pallets are left as they are.
            foreach (var pallet in allocations.Where(a => a.DestinationHandlingUnit is { Id: null }).GroupBy(a => a.DestinationHandlingUnit!.HandlingUnitIdentifier))
            {
                var handlingUnit = pallet.First().DestinationHandlingUnit!;
                // The identifier's leading letters form the prefix and the remaining length sets
                // the digit count, so AB0000 gives prefix AB and 4 digits.
                var prefix = new string(handlingUnit.HandlingUnitIdentifier.TakeWhile(char.IsLetter).ToArray());
                var digits = handlingUnit.HandlingUnitIdentifier.Length - prefix.Length;
                // The highest counter among units whose identifier starts with the prefix, plus
                // one, or 1 when none; an identifier with no leading letters gives an empty
                // prefix, which every identifier starts with.
                handlingUnit.Counter = (await context.Set<HandlingUnit>().Where(h => h.HandlingUnitIdentifier.StartsWith(prefix)).MaxAsync(h => (int?)h.Counter) ?? 0) + 1;
                // With a highest counter of 17, AB0000 becomes AB0018; a counter wider than the
                // digit count simply makes the identifier longer.
                handlingUnit.HandlingUnitIdentifier = prefix + handlingUnit.Counter.ToString("D" + digits);
                // Saved on its own through the handling unit service, before the document.
                await handlingUnitService.SaveAsync(handlingUnit);
                // Every allocation of the group is pointed at this one object, even those that
                // held another instance with the same identifier.
                foreach (var allocation in pallet)
                    allocation.DestinationHandlingUnit = handlingUnit;
            }
        }

        // WriteStockMovementsAsync reads document.Id next, so this save must leave the Id on the
        // document.
        await SaveAsync(document);
        await WriteStockMovementsAsync(document.Id!.Value);
        return document;
    }

    /// <summary>A new lot takes the lot of its product with the same code when there is one, otherwise it is created, of its product type's lot type, under the trade lot of its code.</summary>
    private async Task SaveLotAsync(BackofficeDbContext context, Lot lot)
    {
        // A lot that already has an Id skips the lookup and is saved as given.
        if (lot.Id == null)
        {
            // The loaded product wins over ProductId.
            var productId = lot.Product?.Id ?? lot.ProductId;
            // An existing lot of the same product and code is reused: its Id goes onto this object
            // and the method returns without saving anything else of it.
            lot.Id = await context.Set<Lot>().Where(l => l.ProductId == productId && l.Code == lot.Code).Select(l => l.Id).FirstOrDefaultAsync();
            if (lot.Id != null)
                return;

            // Lot type comes from the loaded LotType, then LotTypeId, then the lot type of the
            // product's type; it stays null when none of these has one.
            lot.LotTypeId = lot.LotType?.Id ?? lot.LotTypeId
                ?? await context.Set<Product>().Where(p => p.Id == productId).Select(p => p.ProductType!.LotTypeId).FirstOrDefaultAsync();
            // Trade lots are found by code alone, so lots of different products with the same code
            // share one trade lot.
            var tradeLot = await context.Set<TradeLot>().FirstOrDefaultAsync(t => t.Code == lot.Code);
            if (tradeLot == null)
            {
                tradeLot = new TradeLot { Id = Guid.NewGuid(), Code = lot.Code };
                context.Add(tradeLot);
                // Committed at once so the trade lot exists before lotService saves the lot that
                // points at it.
                await context.SaveChangesAsync();
            }
            lot.TradeLotId = tradeLot.Id;
        }
        await lotService.SaveAsync(lot);
    }

    public async Task SetDocumentStatusAsync(Guid documentId, string documentStatusCode)
    {
        Document document;
        await using (var context = await ContextFactory.CreateDbContextAsync())
        {
            // A tracked read, so setting the status Id and calling SaveChangesAsync updates that
            // document; FirstAsync throws for an unknown Id or status code.
            document = await context.Set<Document>().FirstAsync(d => d.Id == documentId);
            document.DocumentStatusId = await context.Set<DocumentStatus>().Where(s => s.Code == documentStatusCode).Select(s => s.Id).FirstAsync();
            await context.SaveChangesAsync();
        }
        // Movements follow the new status: finishing writes them, any other status clears them.
        await WriteStockMovementsAsync(documentId);
        // Published after the movements are written, with the document as read here, lines not
        // loaded.
        PublishChanged(document);
    }

    /// <summary>
    /// The stock effect of the document: while it is finished, each allocation moves its quantity out of its origin and into its destination
    /// (the document's when the allocation has none), as far as the document type's operation goes; production goes through the virtual location.
    /// </summary>
    private async Task WriteStockMovementsAsync(Guid documentId)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Deletes first, so repeated calls never double the movements and a document that is not
        // finished ends with none.
        await context.Set<StockMovement>().Where(m => m.DocumentId == documentId).ExecuteDeleteAsync();

        // Loads type, status and every line with its allocations in one query, all tracked by this
        // context.
        var document = await context.Set<Document>().Include(d => d.DocumentType).Include(d => d.DocumentStatus)
            .Include(d => d.DocumentLines!).ThenInclude(l => l.DocumentLineAllocations).FirstAsync(d => d.Id == documentId);
        if (document.DocumentStatus?.Code != FinishedCode)
            return;

        // The first virtual location stands in for production; with none, production is null and
        // that side of a production move is skipped.
        var production = await context.Set<Location>().Where(l => l.IsVirtual).Select(l => l.Id).FirstOrDefaultAsync();
        foreach (var line in document.DocumentLines!)
            foreach (var allocation in line.DocumentLineAllocations!)
            {
                // An allocation's own locations override the document's.
                var origin = allocation.OriginLocationId ?? document.OriginLocationId;
                var destination = allocation.DestinationLocationId ?? document.DestinationLocationId;
                // Incoming writes only the destination side and Outgoing only the origin; for
                // ProductionIn, production and byproduct lines move from the virtual location into
                // the destination and other lines from the origin into it; every other type moves
                // origin to destination.
                var (from, to) = document.DocumentType!.OperationType switch
                {
                    OperationType.Incoming => (null, destination),
                    OperationType.Outgoing => (origin, null),
                    OperationType.ProductionIn => line.DocumentLineType is DocumentLineType.DocumentLineProduction or DocumentLineType.DocumentLineByproduct
                        ? (production, destination) : (origin, production),
                    _ => (origin, destination),
                };
                // Both sides share the document date, the allocation and the from and to of the
                // whole move; LocationId is the side this row counts for.
                StockMovement Movement(Guid? location, decimal quantity, Guid? handlingUnitId) => new()
                {
                    Id = Guid.NewGuid(), Date = document.Date, DocumentId = documentId, DocumentLineAllocationId = allocation.Id,
                    ProductId = allocation.ProductId ?? line.ProductId, LotId = allocation.LotId, UOMId = allocation.UOMId ?? line.UOMId,
                    HandlingUnitId = handlingUnitId, LocationId = location, FromLocationId = from, ToLocationId = to, Quantity = quantity,
                };
                // The origin side takes the quantity negated with the origin pallet and the
                // destination side takes it as is with the destination pallet, so moving 10 from A
                // to B gives -10 at A and +10 at B; a null location skips its side.
                if (from != null)
                    context.Add(Movement(from, -allocation.Quantity, allocation.OriginHandlingUnitId));
                if (to != null)
                    context.Add(Movement(to, allocation.Quantity, allocation.DestinationHandlingUnitId));
            }
        // All of the document's movements are committed in this one save.
        await context.SaveChangesAsync();
    }
}
