using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Interfaces;
using static Shared.Tests.DocumentTests;

namespace Shared.Tests;

public class OrderShipmentTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task The_index_pages_the_documents_of_one_type_with_search_and_sort()
    {
        var documents = _db.Get<IDocumentService>();
        foreach (var type in new[] { "EC", "EX", "EC", "EC" })
            await documents.SaveDocumentAsync(NewDocument(type, "draft"));
        List<OrderCriterion<Document>> byDateAndBarcode = [new(d => d.Date, SortDirection.Descending), new(d => d.Barcode, SortDirection.Ascending)];

        var first = await documents.GetPaginatedByTypeAsync("EC", 1, 2, null, byDateAndBarcode, ["DocumentStatus"]);
        var last = await documents.GetPaginatedByTypeAsync("EC", -1, 2, "", byDateAndBarcode);
        var found = await documents.GetPaginatedByTypeAsync("EC", 5, 2, "a000002", byDateAndBarcode);

        Assert.Equal((1, 2, "draft"), (first.CurrentPage, first.TotalPages, first.Items[0].DocumentStatus!.Code));
        Assert.Equal(["ECA000001", "ECA000002"], first.Items.Select(d => d.Barcode));
        Assert.Equal((2, "ECA000003"), (last.CurrentPage, Assert.Single(last.Items).Barcode));
        Assert.Equal("ECA000002", Assert.Single(found.Items).Barcode);
    }
}
