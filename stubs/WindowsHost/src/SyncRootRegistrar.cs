// Stands in for Windows: StorageProviderSyncRootManager's registrations are kept in a per-user
// file (sync-roots.json in the application-data folder); there is no shell namespace, so no
// CLSID is ever found or removed.
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Telemetry;

namespace NorvoNo.Interop;

public sealed class SyncRootRegistrar : ISyncRootRegistrar
{
    private readonly IConfigService _config;
    private readonly ILogger<SyncRootRegistrar> _logger;

    public SyncRootRegistrar(IConfigService config, ILogger<SyncRootRegistrar> logger)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<SyncRootConfig> RegisterAsync(Team team, string localPath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(team);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        Directory.CreateDirectory(localPath);

        var appConfig = await _config.GetConfigAsync(ct).ConfigureAwait(false);
        var syncRootId = SyncRootIdBuilder.Build(appConfig, team.Id);

        _logger.LogInformation("Registering sync root {SyncRootId} at {PathHash}",
            syncRootId, TelemetryPii.SanitizePath(localPath));

        using (UserFiles.Lock(SyncRoots.FileName))
        {
            var roots = SyncRoots.ReadAll();
            // The stored path is normalised, and SyncRoots.FindRootOf later compares it ordinally,
            // so a path that differs only in letter case is not under this root, unlike Windows
            // paths, which compare without regard to case.
            roots[syncRootId] = new SyncRoots.Registration(SyncRoots.Normalise(localPath));
            UserFiles.Write(SyncRoots.FileName, roots);
        }

        return new SyncRootConfig(
            TeamId: team.Id,
            TeamName: team.Name,
            LocalPath: localPath,
            SyncRootId: syncRootId,
            LastSyncCursor: null,
            Enabled: true,
            NamespaceClsid: null);
    }

    public Task UnregisterAsync(string syncRootId, string? namespaceClsid = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(syncRootId);

        using (UserFiles.Lock(SyncRoots.FileName))
        {
            var roots = SyncRoots.ReadAll();
            if (roots.Remove(syncRootId))
            {
                UserFiles.Write(SyncRoots.FileName, roots);
                _logger.LogInformation("Sync root {SyncRootId} unregistered", syncRootId);
            }
            else
            {
                _logger.LogDebug("Sync root {SyncRootId} was not registered (unregister no-op)", syncRootId);
            }
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> GetRegisteredSyncRootIdsAsync(CancellationToken ct = default)
    {
        try
        {
            return Task.FromResult<IReadOnlyList<string>>(SyncRoots.ReadAll().Keys.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate registered sync roots");
            return Task.FromResult<IReadOnlyList<string>>([]);
        }
    }

    public IReadOnlyDictionary<string, string> FindAllEvmetoClsids() =>
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
