/*
 * Seeds the single handling-unit type, the pallet, whose code comes from
 * HandlingUnitType.PalletCode so other code can find it by that constant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class HandlingUnitTypeConfiguration : IEntityTypeConfiguration<HandlingUnitType>
{
    public void Configure(EntityTypeBuilder<HandlingUnitType> builder) =>
        builder.HasData(new HandlingUnitType { Id = new("00000006-0000-0000-0000-000000000001"), Code = HandlingUnitType.PalletCode, Name = "Palete" });
}
