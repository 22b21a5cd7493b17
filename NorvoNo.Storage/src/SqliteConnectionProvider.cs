/*
 * Opens one SQLite connection to the given file in the constructor and runs the schema script on
 * it straight away, so the tables exist before any store built from the provider runs a query. The
 * stores take Connection and ConnectionLock from the provider and hold the lock around each use,
 * since they all share this one connection. The script creates only what is missing, so an
 * existing database keeps its data. Disposal closes the connection and then disposes the lock.
 */
using Microsoft.Data.Sqlite;

namespace NorvoNo.Storage;

/// <summary>
/// Owns the one open SQLite connection and the one lock that every store borrows, and creates the
/// schema their queries use. Disposing the provider closes the connection.
/// </summary>
public sealed class SqliteConnectionProvider : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The script runs as a single command on every start, which works because each statement uses
    /// IF NOT EXISTS. foreign_keys is a per-connection setting in SQLite, so it is switched on here
    /// for the shared connection. With it on, sync_roots.team_id must match a row in teams.
    /// </summary>
    private const string Schema = """
        PRAGMA foreign_keys = ON;

        CREATE TABLE IF NOT EXISTS teams (
            id          TEXT PRIMARY KEY,
            name        TEXT NOT NULL,
            is_personal INTEGER NOT NULL DEFAULT 0,
            role        TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS sync_roots (
            team_id          TEXT PRIMARY KEY REFERENCES teams(id),
            team_name        TEXT NOT NULL,
            local_path       TEXT NOT NULL,
            sync_root_id     TEXT NOT NULL,
            last_sync_cursor TEXT NULL,
            enabled          INTEGER NULL,
            namespace_clsid  TEXT NULL
        );

        CREATE TABLE IF NOT EXISTS items_local (
            item_id                  TEXT PRIMARY KEY,
            team_id                  TEXT NOT NULL,
            parent_id                TEXT NULL,
            server_name              TEXT NOT NULL,
            windows_name             TEXT NOT NULL,
            relative_path            TEXT NOT NULL,
            is_directory             INTEGER NOT NULL,
            size                     INTEGER NOT NULL,
            last_known_server_sha256 TEXT NULL,
            local_content_sha256     TEXT NULL,
            local_hydration_state    TEXT NOT NULL,
            server_created           TEXT NOT NULL,
            server_updated           TEXT NOT NULL,
            last_seen                TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_items_local_parent ON items_local (team_id, parent_id);

        CREATE TABLE IF NOT EXISTS sync_cursors (
            team_id    TEXT PRIMARY KEY,
            cursor     TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        -- A cursor belongs to a mounted team: it goes with the team's root, so a team mounted again
        -- gets an initial sync.
        CREATE TRIGGER IF NOT EXISTS sync_roots_delete_cursor AFTER DELETE ON sync_roots
        BEGIN
            DELETE FROM sync_cursors WHERE team_id = old.team_id;
        END;

        CREATE TABLE IF NOT EXISTS upload_queue (
            id              INTEGER PRIMARY KEY,
            item_id         TEXT NULL,
            team_id         TEXT NOT NULL,
            parent_id       TEXT NULL,
            local_path      TEXT NOT NULL,
            computed_sha256 TEXT NULL,
            file_size       INTEGER NOT NULL,
            state           TEXT NOT NULL,
            attempts        INTEGER NOT NULL DEFAULT 0,
            last_error      TEXT NULL,
            created_at      TEXT NOT NULL,
            updated_at      TEXT NOT NULL,
            original_name   TEXT NULL,
            content_type    TEXT NULL,
            sync_root_path  TEXT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_upload_queue_next ON upload_queue (state, attempts, created_at);
        CREATE INDEX IF NOT EXISTS ix_upload_queue_updated ON upload_queue (state, updated_at);

        CREATE TABLE IF NOT EXISTS system_config (
            key        TEXT PRIMARY KEY,
            value      TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        """;

    /// <summary>
    /// The connection opens synchronously and the script runs before the constructor returns, so a
    /// bad path or schema error throws here. Through the DI factory, that happens when the provider
    /// is first resolved. The builder's default mode creates the file if it does not exist.
    /// </summary>
    public SqliteConnectionProvider(string dbPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        Connection.Open();
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = Schema;
        cmd.ExecuteNonQuery();
    }

    /// <summary>The shared, open connection.</summary>
    public SqliteConnection Connection { get; }

    /// <summary>Held by every store around each use of <see cref="Connection"/>; not reentrant.</summary>
    public SemaphoreSlim ConnectionLock { get; } = new(1, 1);

    /// <summary>
    /// The provider owns both objects. SqliteConfigService only borrows them, so this is where the
    /// shared connection closes.
    /// </summary>
    public void Dispose()
    {
        Connection.Dispose();
        ConnectionLock.Dispose();
    }

    /// <summary>
    /// Same order as Dispose, but the connection's close is awaited. SemaphoreSlim has only a
    /// synchronous Dispose.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Connection.DisposeAsync().ConfigureAwait(false);
        ConnectionLock.Dispose();
    }
}
