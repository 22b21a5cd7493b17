using System.Net.Http;
using NorvoNo.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Encapsulates all resources for one team's sync lifecycle.
/// Disposing cleanly tears down the sync pipeline.
/// </summary>
public sealed class TeamSyncContext : IAsyncDisposable, IDisposable
{
    public string TeamId { get; }
    public string LocalPath { get; }
    public IEvmetoApi Api { get; }
    public ILocalStore Store { get; }
    public PathItemIdMapper Mapper { get; }
    /// <summary>HttpClient used for direct file transfers to/from Supabase Storage.</summary>
    public HttpClient StorageHttpClient { get; }
    /// <summary>@deprecated Use <see cref="StorageHttpClient"/> instead. Retained for backwards compatibility.</summary>
    [Obsolete("Use StorageHttpClient instead. This alias will be removed in v3.0.")]
    public HttpClient S3HttpClient => StorageHttpClient;
    public NewFileWatcher? FileWatcher { get; }

    private readonly ILogger<TeamSyncContext>? _logger;

    /// <summary>
    /// The context takes ownership of storageHttpClient and fileWatcher. Both are disposed with the
    /// context, so callers must not share them with anything that outlives it.
    /// </summary>
    public TeamSyncContext(
        string teamId,
        string localPath,
        IEvmetoApi api,
        ILocalStore store,
        PathItemIdMapper mapper,
        HttpClient storageHttpClient,
        NewFileWatcher? fileWatcher = null,
        ILogger<TeamSyncContext>? logger = null)
    {
        TeamId = teamId;
        LocalPath = localPath;
        Api = api;
        Store = store;
        Mapper = mapper;
        StorageHttpClient = storageHttpClient;
        FileWatcher = fileWatcher;
        _logger = logger;
    }

    public async ValueTask DisposeAsync()
    {
        // The watcher is disposed before the client, so its shutdown runs while the storage client
        // is still usable.
        if (FileWatcher is not null)
            await FileWatcher.DisposeAsync().ConfigureAwait(false);
        StorageHttpClient.Dispose();
    }

    public void Dispose()
    {
        // The client is disposed first here because the watcher dispose below may time out, and the
        // client should not be left undisposed in that case.
        StorageHttpClient?.Dispose();

        // FileWatcher implements IAsyncDisposable; calling DisposeAsync().GetAwaiter().GetResult()
        // inside a synchronous Dispose() can deadlock when called from an async context (e.g., ASP.NET Core).
        // Preferred: use 'await using var ctx = new TeamSyncContext(...)' to get
        // proper async cleanup. Dispose() is a best-effort last resort.
        if (FileWatcher is not null)
        {
            try
            {
                var stopTask = FileWatcher.DisposeAsync();
                // The wait is capped at two seconds. A stop that never completes then only logs a
                // warning and does not hang the caller.
                if (!stopTask.AsTask().Wait(TimeSpan.FromSeconds(2)))
                    _logger?.LogWarning("FileWatcher stop timed out in synchronous Dispose(). Use DisposeAsync() for reliable cleanup.");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "FileWatcher stop failed in synchronous Dispose()");
            }
        }
    }
}
