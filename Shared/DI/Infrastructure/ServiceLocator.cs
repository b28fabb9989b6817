/*
 * Static holder of the service provider; assign ServiceProvider before any lookup, because it
 * starts as null.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Shared.DI.Infrastructure;

public static class ServiceLocator
{
    public static IServiceProvider ServiceProvider { get; set; } = null!;

    public static T GetRequiredService<T>() where T : notnull => ServiceProvider.GetRequiredService<T>();
}
