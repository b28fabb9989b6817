/*
 * Seeds the two activity statuses, active and inactive; the active one takes its id and code from
 * constants on ActivityStatus so other code can name it directly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class ActivityStatusConfiguration : IEntityTypeConfiguration<ActivityStatus>
{
    public void Configure(EntityTypeBuilder<ActivityStatus> builder) => builder.HasData(
        new ActivityStatus { Id = ActivityStatus.ActiveId, Code = ActivityStatus.ActiveCode, Name = "Ativo" },
        new ActivityStatus { Id = new("00000005-0000-0000-0000-000000000002"), Code = "inactive", Name = "Inativo" });
}
