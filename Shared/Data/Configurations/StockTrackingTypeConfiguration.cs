/*
 * Seeds the two stock tracking types, lot and quantity, with fixed ids, so EnsureCreated inserts
 * the same rows into every new database and changing an id changes that row's key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class StockTrackingTypeConfiguration : IEntityTypeConfiguration<StockTrackingType>
{
    public void Configure(EntityTypeBuilder<StockTrackingType> builder) => builder.HasData(
        new StockTrackingType { Id = new("00000002-0000-0000-0000-000000000001"), Code = "lot", Name = "Lote" },
        new StockTrackingType { Id = new("00000002-0000-0000-0000-000000000002"), Code = "quantity", Name = "Quantidade" });
}
