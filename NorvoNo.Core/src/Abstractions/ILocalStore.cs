/*
 * Local persistence contract keyed by team and item ids. It stores sync-root settings per team,
 * including an enabled flag and a namespace CLSID. It also keeps per-item file state with listing
 * by parent, and a delta cursor per team.
 */
using NorvoNo.Core.Models;

namespace NorvoNo.Core.Abstractions;

public interface ILocalStore
{
    // Sync roots
    Task<IReadOnlyList<SyncRootConfig>> GetSyncRootsAsync(CancellationToken ct = default);
    Task UpsertSyncRootAsync(SyncRootConfig config, CancellationToken ct = default);
    Task RemoveSyncRootAsync(string teamId, CancellationToken ct = default);
    Task SetSyncRootEnabledAsync(string teamId, bool enabled, CancellationToken ct = default);
    Task SetNamespaceClsidAsync(string teamId, string clsid, CancellationToken ct = default);

    // File states
    Task<LocalFileState?> GetFileStateAsync(string itemId, CancellationToken ct = default);
    Task UpsertFileStateAsync(LocalFileState state, CancellationToken ct = default);
    Task<IReadOnlyList<LocalFileState>> ListChildrenAsync(string teamId, string parentId, CancellationToken ct = default);
    Task DeleteFileStateAsync(string itemId, CancellationToken ct = default);

    // Delta cursor
    Task<DateTimeOffset?> GetSyncCursorAsync(string teamId, CancellationToken ct = default);
    Task SetSyncCursorAsync(string teamId, DateTimeOffset cursor, CancellationToken ct = default);
}
