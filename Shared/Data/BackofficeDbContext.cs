using Microsoft.EntityFrameworkCore;
using Shared.Data.Common;

namespace Shared.Data;

public class BackofficeDbContext(DbContextOptions<BackofficeDbContext> options) : DbContext(options)
{
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite has no decimal type: stored as REAL so that sums, comparisons and ordering run in the database
        configurationBuilder.Properties<decimal>().HaveConversion<double>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // every entity of Shared.Data.Entities is mapped by convention; the configurations add keys, relations and seed data
        foreach (var type in typeof(IEntity).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IEntity).IsAssignableFrom(t)))
            modelBuilder.Entity(type);

        modelBuilder.ApplyConfigurationsFromAssembly(typeof(BackofficeDbContext).Assembly);

        // children in a collection navigation belong to their parent
        foreach (var fk in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()).Where(fk => fk.PrincipalToDependent?.IsCollection == true))
            fk.DeleteBehavior = DeleteBehavior.Cascade;
    }
}
