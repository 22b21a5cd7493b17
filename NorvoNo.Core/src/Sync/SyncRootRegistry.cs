using NorvoNo.Core.Abstractions;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Thread-safe registry mapping team IDs to their local sync root folder paths.
/// </summary>
public sealed class SyncRootRegistry
{
    /// <summary>
    /// Keys compare case-insensitively, so team IDs differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _paths = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>
    /// Registers a team ID to local path mapping.
    /// </summary>
    /// <param name="teamId">The team identifier.</param>
    /// <param name="localPath">The absolute local folder path for the team's sync root.</param>
    public void Register(string teamId, string localPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        lock (_lock)
        {
            _paths[teamId] = localPath;
        }
    }

    /// <summary>
    /// Removes the mapping for a team, called on detach.
    /// </summary>
    /// <param name="teamId">The team identifier to remove.</param>
    public void Unregister(string teamId)
    {
        lock (_lock)
        {
            _paths.Remove(teamId);
        }
    }

    /// <summary>
    /// Gets the local path for a team, or <c>null</c> if the team is not registered.
    /// </summary>
    /// <param name="teamId">The team identifier to look up.</param>
    /// <returns>The local folder path, or <c>null</c>.</returns>
    public string? GetLocalPath(string teamId)
    {
        lock (_lock)
        {
            return _paths.TryGetValue(teamId, out var p) ? p : null;
        }
    }

    /// <summary>
    /// Gets a snapshot of all registered team IDs.
    /// </summary>
    /// <returns>An array of all registered team IDs.</returns>
    public IReadOnlyList<string> GetTeamIds()
    {
        lock (_lock)
        {
            // A copy is returned so callers can iterate without holding the lock.
            return _paths.Keys.ToArray();
        }
    }

    /// <summary>
    /// Initializes the registry from the store's sync root configurations.
    /// </summary>
    /// <param name="store">The local store to load from.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task InitializeFromStoreAsync(ILocalStore store, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(store);

        // The store is awaited outside the lock because a lock cannot be held across an await.
        var roots = await store.GetSyncRootsAsync(ct).ConfigureAwait(false);
        lock (_lock)
        {
            foreach (var root in roots)
            {
                // Entries are added or overwritten but never removed, so teams already registered
                // but absent from the store remain.
                _paths[root.TeamId] = root.LocalPath;
            }
        }
    }
}
