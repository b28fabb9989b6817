/*
 * Seeds the document statuses with ids derived from each code's position, which IdOf lets other
 * configurations compute by code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class DocumentStatusConfiguration : IEntityTypeConfiguration<DocumentStatus>
{
    public static readonly string[] Codes = ["draft", "open", "confirmed", "finished", "canceled", "closed", "quality_control"];
    /// <summary>
    /// Matched to Codes by index, so both arrays must keep the same order and length.
    /// </summary>
    private static readonly string[] Descriptions = ["Rascunho", "Aberto", "Confirmado", "Finalizado", "Cancelado", "Fechado", "Controlo de qualidade"];

    /// <summary>
    /// "open" sits at index 1, so its id ends in 000000000002.
    /// </summary>
    public static Guid IdOf(string code) => new($"00000009-0000-0000-0000-{Array.IndexOf(Codes, code) + 1:D12}");

    public void Configure(EntityTypeBuilder<DocumentStatus> builder) =>
        builder.HasData(Codes.Select((c, i) => new DocumentStatus { Id = IdOf(c), Code = c, Description = Descriptions[i] }));
}
