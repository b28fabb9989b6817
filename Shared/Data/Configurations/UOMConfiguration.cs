/*
 * Seeds three units of measure, each with a fixed id and a category id: unit and dozen share one
 * category, kilogram has its own. The base unit's id comes from UOM.BaseUnitId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class UOMConfiguration : IEntityTypeConfiguration<UOM>
{
    public void Configure(EntityTypeBuilder<UOM> builder) => builder.HasData(
        new UOM { Id = UOM.BaseUnitId, Code = "UN", Name = "Unidade", CategoryId = new("00000007-0000-0000-0001-000000000001") },
        new UOM { Id = new("00000007-0000-0000-0000-0000000000e1"), Code = "DZ", Name = "Dúzia", CategoryId = new("00000007-0000-0000-0001-000000000001") },
        new UOM { Id = new("00000007-0000-0000-0000-0000000000e2"), Code = "KG", Name = "Quilograma", CategoryId = new("00000007-0000-0000-0001-0000000000e2") });
}
