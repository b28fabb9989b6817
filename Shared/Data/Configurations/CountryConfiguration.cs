using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class CountryConfiguration : IEntityTypeConfiguration<Country>
{
    public void Configure(EntityTypeBuilder<Country> builder)
    {
        builder.HasData(
            new Country { Id = Guid.Parse("00000000-0000-0000-0001-000000000001"), Iso2 = "PT", Name = "Portugal" },
            new Country { Id = Guid.Parse("00000000-0000-0000-0001-000000000002"), Iso2 = "ES", Name = "Espanha" });
    }
}
