using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Managers;
using Shared.Data;
using Shared.Events;
using Shared.Events.Interfaces;

namespace Shared.DI.Infrastructure;

public static class SharedServiceCollectionExtensions
{
    /// <summary>Registers the database and every service of Shared: each XxxService under its IXxxService, or as itself when it has none.</summary>
    public static IServiceCollection AddSharedServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        services.AddLogging();
        services.AddDbContextFactory<BackofficeDbContext>(o => o.UseSqlite(configuration.GetConnectionString("Backoffice")));
        services.AddSingleton<IEntityEventStore, EntityEventStore>();
        services.AddSingleton<SessionManager>();

        foreach (var type in typeof(SharedServiceCollectionExtensions).Assembly.GetTypes()
                     .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericType && t.Name.EndsWith("Service")))
        {
            var serviceInterface = type.GetInterface("I" + type.Name);
            services.AddSingleton(serviceInterface ?? type, type);
        }
        return services;
    }

    /// <summary>Creates the database with its reference data when it does not exist yet.</summary>
    public static IServiceProvider EnsureDatabase(this IServiceProvider serviceProvider)
    {
        using var context = serviceProvider.GetRequiredService<IDbContextFactory<BackofficeDbContext>>().CreateDbContext();
        context.Database.EnsureCreated();
        return serviceProvider;
    }
}
