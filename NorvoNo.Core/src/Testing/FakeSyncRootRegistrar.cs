/*
 * Stands in for the shell registrar by keeping registrations in a list. Registering builds a
 * config from the team and a sync-root id and appends it. Unregistering removes entries by that
 * id, and the queries read the same list. Nothing is locked, so callers use one instance from one
 * thread at a time.
 */
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Models;
using NorvoNo.Core.Onboarding;
using NorvoNo.Core.Sync;

namespace NorvoNo.Core.Testing;

/// <summary>
/// Fake implementation of ISyncRootRegistrar for unit tests.
/// Returns configuration without touching Windows Shell.
/// </summary>
public class FakeSyncRootRegistrar : ISyncRootRegistrar
{
    /// <summary>
    /// Duplicates are allowed: registering the same team twice stores two entries.
    /// </summary>
    private readonly List<SyncRootConfig> _registered = [];
    private readonly NorvoNoConfig _config;

    public FakeSyncRootRegistrar(NorvoNoConfig? config = null)
    {
        // With no config passed, each fake feeds the same fixed client instance id into sync-root
        // id building.
        _config = config ?? NorvoNoConfig.CreateDefault() with { ClientInstanceId = "test-client-id" };
    }

    public IReadOnlyList<SyncRootConfig> RegisteredRoots => _registered.AsReadOnly();

    public Task<SyncRootConfig> RegisterAsync(Team team, string localPath, CancellationToken ct = default)
    {
        // Throws for a null team before anything is recorded; localPath is not checked.
        ArgumentNullException.ThrowIfNull(team);

        var syncRootId = SyncRootIdBuilder.Build(_config, team.Id);
        var config = new SyncRootConfig(team.Id, team.Name, localPath, syncRootId);
        _registered.Add(config);
        return Task.FromResult(config);
    }

    public Task UnregisterAsync(string syncRootId, string? namespaceClsid = null, CancellationToken ct = default)
    {
        // Removes every entry with this id; an unknown id changes nothing, and namespaceClsid is
        // ignored.
        _registered.RemoveAll(r => r.SyncRootId == syncRootId);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> GetRegisteredSyncRootIdsAsync(CancellationToken ct = default)
    {
        // ToArray returns a snapshot, so later register or unregister calls don't change a list
        // already returned.
        return Task.FromResult<IReadOnlyList<string>>(_registered.Select(r => r.SyncRootId).ToArray());
    }

    /// <summary>
    /// Fake: no cloud directories in the test environment.
    /// </summary>
    public virtual IReadOnlyDictionary<string, string> FindAllEvmetoClsids()
    {
        // A new empty dictionary on each call; it is virtual so a test subclass can return
        // entries.
        return new Dictionary<string, string>();
    }

    public bool IsRegistered(string teamId)
    {
        // Compares team ids with ordinal, case-sensitive string equality.
        return _registered.Any(r => r.TeamId == teamId);
    }
}
