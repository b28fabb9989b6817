/*
 * Seeds the four egg sizes, from S (small) to XL (very large), in that order, with fixed ids in
 * the 000000e1 range so every database gets the same keys.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class EggSizeConfiguration : IEntityTypeConfiguration<EggSize>
{
    public void Configure(EntityTypeBuilder<EggSize> builder) => builder.HasData(
        new EggSize { Id = new("000000e1-0000-0000-0000-000000000001"), Code = "S", Name = "Pequeno" },
        new EggSize { Id = new("000000e1-0000-0000-0000-000000000002"), Code = "M", Name = "Médio" },
        new EggSize { Id = new("000000e1-0000-0000-0000-000000000003"), Code = "L", Name = "Grande" },
        new EggSize { Id = new("000000e1-0000-0000-0000-000000000004"), Code = "XL", Name = "Muito grande" });
}
