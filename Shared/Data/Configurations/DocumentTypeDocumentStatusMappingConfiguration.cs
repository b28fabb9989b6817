/*
 * Seeds, for every document type, the statuses it may pass through and their flags; EC and RF get
 * a confirmed step, the others go straight from open to finished.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class DocumentTypeDocumentStatusMappingConfiguration : IEntityTypeConfiguration<DocumentTypeDocumentStatusMapping>
{
    public void Configure(EntityTypeBuilder<DocumentTypeDocumentStatusMapping> builder)
    {
        var rows = new List<DocumentTypeDocumentStatusMapping>();
        for (var t = 0; t < DocumentTypeConfiguration.Types.Length; t++)
        {
            // Customer orders and supplier orders get the five-step flow; every other type gets
            // draft, open, finished, canceled.
            string[] flow = DocumentTypeConfiguration.Types[t].Code is "EC" or "RF"
                ? ["draft", "open", "confirmed", "finished", "canceled"]
                : ["draft", "open", "finished", "canceled"];
            // Type and step index form the id, so EX (index 1) at its third step, finished, gets
            // 00000011-0000-0000-0002-000000000003; draft is initial, finished and canceled final,
            // draft and open editable, canceled not selectable.
            for (var s = 0; s < flow.Length; s++)
                rows.Add(new DocumentTypeDocumentStatusMapping
                {
                    Id = new($"00000011-0000-0000-{t + 1:D4}-{s + 1:D12}"),
                    DocumentTypeId = DocumentTypeConfiguration.Types[t].Id,
                    DocumentStatusId = DocumentStatusConfiguration.IdOf(flow[s]),
                    SortOrder = s + 1,
                    IsInitial = flow[s] == "draft",
                    IsFinal = flow[s] is "finished" or "canceled",
                    AllowEdit = flow[s] is "draft" or "open",
                    CanBeSelected = flow[s] != "canceled",
                });
        }
        builder.HasData(rows);
    }
}
