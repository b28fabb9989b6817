/*
 * Seeds three lot types, each stating for five lot fields whether the field is required, optional
 * and shown, or hidden; Lot carries the same five requirement properties.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;
using static Shared.Data.Enums.PropertyRequirement;

namespace Shared.Data.Configurations;

public class LotTypeConfiguration : IEntityTypeConfiguration<LotType>
{
    /// <summary>
    /// RawEggId and CustomId are public so product types can point at them; the finished-product id
    /// lives on LotType itself.
    /// </summary>
    public static readonly Guid RawEggId = new("00000003-0000-0000-0000-000000000001");
    public static readonly Guid CustomId = new("00000003-0000-0000-0000-000000000003");

    /// <summary>
    /// Raw egg demands production system, producer code and lay date but hides both other dates;
    /// finished product demands system and both dates; custom leaves all five optional and shown.
    /// </summary>
    public void Configure(EntityTypeBuilder<LotType> builder) => builder.HasData(
        new LotType
        {
            Id = RawEggId, Code = "rawegg", Name = "Ovo cru",
            EggProductionSystemRequirement = Required, EggProducerCodeRequirement = Required, LayDateRequirement = Required,
            ProductionDateRequirement = Hidden, BestBeforeDateRequirement = Hidden,
        },
        new LotType
        {
            Id = LotType.FinishedProductId, Code = "finishedProduct", Name = "Produto acabado",
            EggProductionSystemRequirement = Required, EggProducerCodeRequirement = OptionalVisible, LayDateRequirement = OptionalVisible,
            ProductionDateRequirement = Required, BestBeforeDateRequirement = Required,
        },
        new LotType
        {
            Id = CustomId, Code = "custom", Name = "Personalizado",
            EggProductionSystemRequirement = OptionalVisible, EggProducerCodeRequirement = OptionalVisible, LayDateRequirement = OptionalVisible,
            ProductionDateRequirement = OptionalVisible, BestBeforeDateRequirement = OptionalVisible,
        });
}
