/*
 * Seeds a two-level location tree: a production centre with two stock-holding children and a
 * virtual production location, and a depot with one warehouse.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class LocationConfiguration : IEntityTypeConfiguration<Location>
{
    /// <summary>
    /// Public because the seeded terminal is placed at the production centre.
    /// </summary>
    public static readonly Guid BuildingId = new("00000013-0000-0000-0000-000000000001");
    private static readonly Guid DepotId = new("00000013-0000-0000-0000-000000000005");

    /// <summary>
    /// Top-level locations have no ParentId and no flags set, so they hold no stock themselves;
    /// only the three children with HasStock keep it.
    /// </summary>
    public void Configure(EntityTypeBuilder<Location> builder) => builder.HasData(
        new Location { Id = BuildingId, Name = "Centro de Produção" },
        new Location { Id = new("00000013-0000-0000-0000-000000000002"), Name = "Pavilhão 1", ParentId = BuildingId, HasStock = true, CanSupplyProductionComponents = true },
        new Location { Id = new("00000013-0000-0000-0000-000000000003"), Name = "Armazém", ParentId = BuildingId, HasStock = true, CanStoreFinishedProducts = true },
        new Location { Id = new("00000013-0000-0000-0000-000000000004"), Name = "Produção", ParentId = BuildingId, IsVirtual = true },
        new Location { Id = DepotId, Name = "Entreposto" },
        new Location { Id = new("00000013-0000-0000-0000-000000000006"), Name = "Armazém do Entreposto", ParentId = DepotId, HasStock = true, CanStoreFinishedProducts = true });
}
