/*
 * Seeds one terminal, T1, using the default series and placed at the production centre through the
 * ids those configurations expose.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class TerminalConfiguration : IEntityTypeConfiguration<Terminal>
{
    public void Configure(EntityTypeBuilder<Terminal> builder) => builder.HasData(new Terminal
    {
        Id = new("00000014-0000-0000-0000-000000000001"), Code = "T1", Name = "Terminal 1",
        SeriesId = SeriesConfiguration.DefaultId, LocationId = LocationConfiguration.BuildingId,
    });
}
