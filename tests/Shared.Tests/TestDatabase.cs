/*
 * The Guid in the file name gives each instance its own file, so tests running in parallel never
 * share one. The connection string is supplied through in-memory configuration under
 * ConnectionStrings:Backoffice.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Shared.DI.Infrastructure;

namespace Shared.Tests;

/// <summary>A new SQLite database file, created and seeded as the program does at start, with the program's services.</summary>
public sealed class TestDatabase : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"backoffice-test-{Guid.NewGuid():N}.db");

    public IServiceProvider Services { get; }

    public TestDatabase()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Backoffice"] = $"Data Source={_path}" })
            .Build();
        Services = new ServiceCollection().AddSharedServices(configuration).BuildServiceProvider().EnsureDatabase();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        // Pooled connections can keep the file open, so the pools are cleared first, or the delete
        // could fail on a locked file.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
