/*
 * Stores sync-root settings, the local state of each synced item and a sync cursor per team in
 * SQLite, all through one connection supplied by the connection provider. Each data method waits
 * on the provider's semaphore, runs one or two parameterized commands and releases the semaphore
 * in a finally block, so calls from concurrent tasks take turns on the shared connection.
 * Timestamps are written as round-trip "O" strings and read back with DateTimeOffset.Parse, and
 * booleans are stored as 0/1 integers. Item rows are always selected with ItemSelectColumns and
 * mapped by ReadFileState, whose ordinals depend on that column order.
 */
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Data;

namespace NorvoNo.Storage;

/// <summary>SQLite implementation of <see cref="ILocalStore"/>.</summary>
public sealed class SqliteLocalStore : ILocalStore, IAsyncDisposable
{
    /// <summary>
    /// Taken from the provider rather than created here, so this store never opens or closes it;
    /// DisposeAsync leaves it alone.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly ILogger<SqliteLocalStore> _logger;
    /// <summary>
    /// The provider's lock, not a private one, so any other code that takes it from the same
    /// provider is serialized against this store on the same connection.
    /// </summary>
    private readonly SemaphoreSlim _lock;

    /// <summary>
    /// ReadFileState reads these columns by position 0 to 13, so reordering, adding or removing a
    /// column here means changing the ordinals there as well, and the column list in
    /// UpsertFileStateAsync.
    /// </summary>
    private const string ItemSelectColumns = @"
        item_id, team_id, parent_id, server_name, windows_name, relative_path,
        is_directory, size, last_known_server_sha256, local_content_sha256, local_hydration_state,
        server_created, server_updated, last_seen";

    /// <summary>
    /// The logger is checked before the provider, so a null logger throws first even when the
    /// provider is also null.
    /// </summary>
    public SqliteLocalStore(SqliteConnectionProvider connectionProvider, ILogger<SqliteLocalStore> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(connectionProvider);
        _conn = connectionProvider.Connection;
        _lock = connectionProvider.ConnectionLock;
        _logger.LogInformation("SqliteLocalStore initialized");
    }

    // -------------------------------------------------------------------------
    // Sync roots
    // -------------------------------------------------------------------------

    public async Task<IReadOnlyList<SyncRootConfig>> GetSyncRootsAsync(CancellationToken ct = default)
    {
        // If ct is cancelled while waiting, WaitAsync throws before the try block, so Release is
        // not called for a lock that was never taken.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = @"
                SELECT team_id, team_name, local_path, sync_root_id, last_sync_cursor, enabled, namespace_clsid
                FROM sync_roots ORDER BY team_name";

            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var results = new List<SyncRootConfig>();
            while (await reader.ReadAsync(ct))
            {
                // A NULL cursor stays null; any other value must be text that DateTimeOffset.Parse
                // accepts, as the "O" strings written by UpsertSyncRootAsync are.
                var cursor = reader.IsDBNull(4) ? null : reader.GetString(4);
                // NULL counts as enabled and only a stored 0 disables: NULL gives true, 0 gives
                // false, 1 gives true.
                var enabled = reader.IsDBNull(5) || reader.GetInt32(5) != 0;
                var clsid = reader.IsDBNull(6) ? null : reader.GetString(6);
                // The first four arguments are team_id, team_name, local_path and sync_root_id, in
                // the order of the SELECT list.
                results.Add(new SyncRootConfig(
                    reader.GetString(0), reader.GetString(1),
                    reader.GetString(2), reader.GetString(3),
                    cursor is null ? null : DateTimeOffset.Parse(cursor),
                    enabled,
                    clsid));
            }

            return results;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The team insert and the sync-root upsert are separate statements with no transaction, so if
    /// the second fails, a team row added by the first stays.
    /// </summary>
    public async Task UpsertSyncRootAsync(SyncRootConfig config, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Ensure the team row exists so the sync_roots FK constraint is satisfied.
            // INSERT OR IGNORE preserves any existing team row.
            using (var teamCmd = _conn.CreateCommand())
            {
                // A new team row gets is_personal 0 and role 'member'; for a team that already
                // exists, this statement changes nothing, including its name.
                teamCmd.CommandText = @"
                INSERT OR IGNORE INTO teams (id, name, is_personal, role)
                VALUES ($id, $name, 0, 'member')";
                teamCmd.Parameters.AddWithValue("$id", config.TeamId);
                teamCmd.Parameters.AddWithValue("$name", config.TeamName);
                await teamCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            using var cmd = _conn.CreateCommand();
            // namespace_clsid is not in the column list, so updating an existing root keeps its
            // stored CLSID, which only SetNamespaceClsidAsync writes.
            cmd.CommandText = @"
                INSERT INTO sync_roots (team_id, team_name, local_path, sync_root_id, last_sync_cursor, enabled)
                VALUES ($teamId, $teamName, $localPath, $syncRootId, $cursor, $enabled)
                ON CONFLICT(team_id) DO UPDATE SET
                    team_name        = excluded.team_name,
                    local_path       = excluded.local_path,
                    sync_root_id     = excluded.sync_root_id,
                    last_sync_cursor = excluded.last_sync_cursor,
                    enabled          = excluded.enabled
                ";

            cmd.Parameters.AddWithValue("$teamId", config.TeamId);
            cmd.Parameters.AddWithValue("$teamName", config.TeamName);
            cmd.Parameters.AddWithValue("$localPath", config.LocalPath);
            cmd.Parameters.AddWithValue("$syncRootId", config.SyncRootId);
            // A null cursor becomes DBNull, so the column holds SQL NULL rather than an empty
            // string.
            cmd.Parameters.AddWithValue("$cursor", config.LastSyncCursor?.ToString("O") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$enabled", config.Enabled ? 1 : 0);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Deletes only from sync_roots; this statement does not touch teams, items_local or
    /// sync_cursors, and an unknown teamId deletes nothing without error.
    /// </summary>
    public async Task RemoveSyncRootAsync(string teamId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "DELETE FROM sync_roots WHERE team_id = $teamId";
            cmd.Parameters.AddWithValue("$teamId", teamId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Updates an existing row only: for a team with no sync root, no row changes and nothing
    /// throws, although the log line is still written.
    /// </summary>
    public async Task SetSyncRootEnabledAsync(string teamId, bool enabled, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "UPDATE sync_roots SET enabled = $enabled WHERE team_id = $teamId";
            cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$teamId", teamId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Sync root {TeamId} enabled={Enabled}", teamId, enabled);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Sets the CLSID apart from the upsert, which never writes this column; for a team with no
    /// sync root the update matches no row.
    /// </summary>
    public async Task SetNamespaceClsidAsync(string teamId, string clsid, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clsid);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "UPDATE sync_roots SET namespace_clsid = $clsid WHERE team_id = $teamId";
            cmd.Parameters.AddWithValue("$clsid", clsid);
            cmd.Parameters.AddWithValue("$teamId", teamId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("Stored namespace CLSID {Clsid} for team {TeamId}", clsid, teamId);
        }
        finally { _lock.Release(); }
    }

    // -------------------------------------------------------------------------
    // File states
    // -------------------------------------------------------------------------

    public async Task<LocalFileState?> GetFileStateAsync(string itemId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            // Looks up one item by item_id; if no row matches, the method returns null instead of
            // throwing.
            cmd.CommandText = "SELECT " + ItemSelectColumns + " FROM items_local WHERE item_id = $itemId";
            cmd.Parameters.AddWithValue("$itemId", itemId);

            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return null;
            // ReadFileState turns 0/non-zero integers into booleans, NULL parent and hash columns
            // into null, the hydration text into the enum and the three timestamp strings into
            // DateTimeOffset values.
            return ReadFileState(reader);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// On an existing item_id, every column is replaced by the new values, so a field left null in
    /// state clears what was stored.
    /// </summary>
    public async Task UpsertFileStateAsync(LocalFileState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = @"
                INSERT INTO items_local
                    (item_id, team_id, parent_id, server_name, windows_name, relative_path,
                     is_directory, size, last_known_server_sha256, local_content_sha256, local_hydration_state,
                     server_created, server_updated, last_seen)
                VALUES
                    ($itemId, $teamId, $parentId, $serverName, $windowsName, $relativePath,
                     $isDir, $size, $sha256, $localSha256, $hydration,
                     $serverCreated, $serverUpdated, $lastSeen)
                ON CONFLICT(item_id) DO UPDATE SET
                    team_id                  = excluded.team_id,
                    parent_id                = excluded.parent_id,
                    server_name              = excluded.server_name,
                    windows_name             = excluded.windows_name,
                    relative_path            = excluded.relative_path,
                    is_directory             = excluded.is_directory,
                    size                     = excluded.size,
                    last_known_server_sha256 = excluded.last_known_server_sha256,
                    local_content_sha256     = excluded.local_content_sha256,
                    local_hydration_state    = excluded.local_hydration_state,
                    server_created           = excluded.server_created,
                    server_updated           = excluded.server_updated,
                    last_seen                = excluded.last_seen";

            cmd.Parameters.AddWithValue("$itemId", state.ItemId);
            cmd.Parameters.AddWithValue("$teamId", state.TeamId);
            // A null ParentId is stored as SQL NULL, which is what ListChildrenAsync reads as an
            // item at the top of the team's tree.
            cmd.Parameters.AddWithValue("$parentId", (object?)state.ParentId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$serverName", state.ServerName);
            cmd.Parameters.AddWithValue("$windowsName", state.WindowsName);
            cmd.Parameters.AddWithValue("$relativePath", state.RelativePath);
            cmd.Parameters.AddWithValue("$isDir", state.IsDirectory ? 1 : 0);
            cmd.Parameters.AddWithValue("$size", state.Size);
            cmd.Parameters.AddWithValue("$sha256", (object?)state.LastKnownServerSha256 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$localSha256", (object?)state.LocalContentSha256 ?? DBNull.Value);
            // The hydration state is stored as the lower-case enum name, for example "hydrated" or
            // "uploading". ReadFileState matches these names case-insensitively and reads any
            // other text as Placeholder, so a renamed or new enum member reads back as Placeholder
            // unless its name is added to that switch.
            cmd.Parameters.AddWithValue("$hydration", state.LocalHydrationState.ToString().ToLowerInvariant());
            // The round-trip "O" format keeps the offset and fractional seconds, so
            // DateTimeOffset.Parse in ReadFileState gives back the same instant.
            cmd.Parameters.AddWithValue("$serverCreated", state.ServerCreated.ToString("O"));
            cmd.Parameters.AddWithValue("$serverUpdated", state.ServerUpdated.ToString("O"));
            cmd.Parameters.AddWithValue("$lastSeen", state.LastSeen.ToString("O"));

            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    public async Task<IReadOnlyList<LocalFileState>> ListChildrenAsync(
        string teamId, string? parentId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            // A separate IS NULL query is needed because "parent_id = $parentId" with a NULL value
            // matches no rows in SQL.
            if (parentId is null)
            {
                // is_directory DESC puts folders (1) before files (0), and each group is sorted by
                // windows_name in ascending order.
                cmd.CommandText = @"
                    SELECT " + ItemSelectColumns + @"
                    FROM items_local
                    WHERE team_id = $teamId AND parent_id IS NULL
                    ORDER BY is_directory DESC, windows_name ASC";
                cmd.Parameters.AddWithValue("$teamId", teamId);
            }
            else
            {
                cmd.CommandText = @"
                    SELECT " + ItemSelectColumns + @"
                    FROM items_local
                    WHERE team_id = $teamId AND parent_id = $parentId
                    ORDER BY is_directory DESC, windows_name ASC";
                cmd.Parameters.AddWithValue("$teamId", teamId);
                cmd.Parameters.AddWithValue("$parentId", parentId);
            }

            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var results = new List<LocalFileState>();
            while (await reader.ReadAsync(ct))
                results.Add(ReadFileState(reader));
            return results;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Removes only this item's row; rows whose parent_id points at it are not deleted by this
    /// statement.
    /// </summary>
    public async Task DeleteFileStateAsync(string itemId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "DELETE FROM items_local WHERE item_id = $itemId";
            cmd.Parameters.AddWithValue("$itemId", itemId);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Reads from sync_cursors, which is separate from sync_roots.last_sync_cursor; this class does
    /// not keep the two values in step.
    /// </summary>
    public async Task<DateTimeOffset?> GetSyncCursorAsync(string teamId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT cursor FROM sync_cursors WHERE team_id = $teamId";
            cmd.Parameters.AddWithValue("$teamId", teamId);
            // The "as string" cast gives null both when no row exists and when the stored value is
            // NULL, and both cases return null.
            var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
            return result is null ? null : DateTimeOffset.Parse(result);
        }
        finally { _lock.Release(); }
    }

    public async Task SetSyncCursorAsync(string teamId, DateTimeOffset cursor, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _conn.CreateCommand();
            // updated_at comes from SQLite's datetime('now') in UTC when the statement runs, not
            // from the cursor value passed in.
            cmd.CommandText = @"
                INSERT INTO sync_cursors (team_id, cursor, updated_at)
                VALUES ($teamId, $cursor, datetime('now'))
                ON CONFLICT(team_id) DO UPDATE SET
                    cursor     = excluded.cursor,
                    updated_at = excluded.updated_at";
            cmd.Parameters.AddWithValue("$teamId", teamId);
            cmd.Parameters.AddWithValue("$cursor", cursor.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static LocalFileState ReadFileState(SqliteDataReader reader) =>
        new(
            reader.GetString(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetInt64(6) != 0,
            reader.GetInt64(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.GetString(10).ToLowerInvariant() switch
            {
                "hydrated" => HydrationState.Hydrated,
                "dirty"    => HydrationState.Dirty,
                "uploading"=> HydrationState.Uploading,
                _          => HydrationState.Placeholder,
            },
            DateTimeOffset.Parse(reader.GetString(11)),
            DateTimeOffset.Parse(reader.GetString(12)),
            DateTimeOffset.Parse(reader.GetString(13)));

    /// <summary>
    /// Nothing is released, because the connection and the lock belong to the provider.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
