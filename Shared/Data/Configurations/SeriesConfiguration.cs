/*
 * Seeds the single default series A; DefaultId is public so the seeded terminal can be assigned to
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class SeriesConfiguration : IEntityTypeConfiguration<Series>
{
    public static readonly Guid DefaultId = new("00000012-0000-0000-0000-000000000001");

    public void Configure(EntityTypeBuilder<Series> builder) => builder.HasData(new Series { Id = DefaultId, Code = "A", Name = "Série A" });
}
