using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Sync;
using Microsoft.Extensions.DependencyInjection;

namespace NorvoNo.Storage;

/// <summary>Extension methods for registering the SQLite local store with DI.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers one <see cref="SqliteConnectionProvider"/> for <paramref name="dbPath"/> and the
    /// stores that share it: <see cref="ILocalStore"/>, <see cref="IUploadQueue"/>,
    /// <see cref="IWindowPositionStore"/> and <see cref="IConfigService"/>, all singletons.
    /// </summary>
    public static IServiceCollection AddEvmetoLocalStore(this IServiceCollection services, string dbPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        services.AddSingleton(_ => new SqliteConnectionProvider(dbPath));
        services.AddSingleton<ILocalStore, SqliteLocalStore>();
        services.AddSingleton<IUploadQueue, SqliteUploadQueue>();
        services.AddSingleton<IWindowPositionStore, SqliteWindowPositionStore>();
        services.AddSingleton<IConfigService, SqliteConfigService>();
        return services;
    }
}
