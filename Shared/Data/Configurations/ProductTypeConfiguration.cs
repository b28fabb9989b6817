/*
 * Seeds five product types and ties each to the lot type its lots follow: raw and graded egg use
 * raw-egg lots, packaged egg the finished-product lot, consumables and packing material the custom
 * lot.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class ProductTypeConfiguration : IEntityTypeConfiguration<ProductType>
{
    /// <summary>
    /// Four ids come from constants on ProductType; only packaged egg uses a literal id, ending in
    /// 03.
    /// </summary>
    public void Configure(EntityTypeBuilder<ProductType> builder) => builder.HasData(
        new ProductType { Id = ProductType.RawEggId, Code = "rawegg", Name = "Ovo não classificado", LotTypeId = LotTypeConfiguration.RawEggId },
        new ProductType { Id = ProductType.GradedEggId, Code = "gradedegg", Name = "Ovo classificado", LotTypeId = LotTypeConfiguration.RawEggId },
        new ProductType { Id = new("00000004-0000-0000-0000-000000000003"), Code = "packagedegg", Name = "Ovo embalado", LotTypeId = LotType.FinishedProductId },
        new ProductType { Id = ProductType.ConsumableId, Code = "consumable", Name = "Consumível", LotTypeId = LotTypeConfiguration.CustomId },
        new ProductType { Id = ProductType.PackingMaterialId, Code = "packingmaterial", Name = "Material de embalagem", LotTypeId = LotTypeConfiguration.CustomId });
}
