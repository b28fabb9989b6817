/*
 * Seeds the four egg production systems with single-digit codes 0 to 3: organic, free range, barn
 * and cage. Codes are strings, so they compare as text. Lots point at one of these through
 * EggProductionSystemId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class EggProductionSystemConfiguration : IEntityTypeConfiguration<EggProductionSystem>
{
    public void Configure(EntityTypeBuilder<EggProductionSystem> builder) => builder.HasData(
        new EggProductionSystem { Id = new("000000e2-0000-0000-0000-000000000001"), Code = "0", Name = "Biológico" },
        new EggProductionSystem { Id = new("000000e2-0000-0000-0000-000000000002"), Code = "1", Name = "Ar livre" },
        new EggProductionSystem { Id = new("000000e2-0000-0000-0000-000000000003"), Code = "2", Name = "Solo" },
        new EggProductionSystem { Id = new("000000e2-0000-0000-0000-000000000004"), Code = "3", Name = "Gaiola" });
}
