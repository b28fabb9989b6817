/*
 * Seeds the two egg grades, A and B, with fixed ids so they keep the same keys wherever the
 * database is created.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class EggGradeConfiguration : IEntityTypeConfiguration<EggGrade>
{
    public void Configure(EntityTypeBuilder<EggGrade> builder) => builder.HasData(
        new EggGrade { Id = new("00000008-0000-0000-0000-000000000001"), Code = "A", Name = "Classe A" },
        new EggGrade { Id = new("00000008-0000-0000-0000-000000000002"), Code = "B", Name = "Classe B" });
}
