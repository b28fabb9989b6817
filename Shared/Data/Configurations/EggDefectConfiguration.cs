/*
 * Seeds the three egg defects (dirty, cracked, deformed) under short codes with fixed ids, which
 * HasData uses to recognise each seeded row across model changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class EggDefectConfiguration : IEntityTypeConfiguration<EggDefect>
{
    public void Configure(EntityTypeBuilder<EggDefect> builder) => builder.HasData(
        new EggDefect { Id = new("000000e3-0000-0000-0000-000000000001"), Code = "SUJ", Name = "Sujo" },
        new EggDefect { Id = new("000000e3-0000-0000-0000-000000000002"), Code = "FIS", Name = "Fissurado" },
        new EggDefect { Id = new("000000e3-0000-0000-0000-000000000003"), Code = "DEF", Name = "Deformado" });
}
