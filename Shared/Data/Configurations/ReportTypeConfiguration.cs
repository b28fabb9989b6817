/*
 * Seeds five report types whose string ids, such as "documents", are the keys report files point
 * to through ReportTypeId; renaming an id breaks that link. The seeded report files use only
 * documents and palletlabels.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class ReportTypeConfiguration : IEntityTypeConfiguration<ReportType>
{
    public void Configure(EntityTypeBuilder<ReportType> builder) => builder.HasData(
        new ReportType { Id = "documents", Name = "Documentos" },
        new ReportType { Id = "palletlabels", Name = "Etiquetas de palete" },
        new ReportType { Id = "packaginglabels", Name = "Etiquetas de embalagem" },
        new ReportType { Id = "productlabels", Name = "Etiquetas de produto" },
        new ReportType { Id = "productlabellist", Name = "Lista de etiquetas de produto" });
}
