/*
 * Stores the overlay window's left and top as one JSON value under a fixed key in the
 * system_config table, using the connection and lock shared through the provider. LoadAsync
 * returns null when no row exists, when the stored JSON is the literal null, or when anything
 * fails (the failure is logged). SaveAsync inserts the row or overwrites it, and logs any failure
 * instead of throwing.
 */
using System.Text.Json;
using NorvoNo.Core.Abstractions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Storage;

/// <summary>
/// Saves the overlay window position in SQLite system_config.
/// </summary>
public sealed class SqliteWindowPositionStore : IWindowPositionStore
{
    private readonly SqliteConnection _conn;
    private readonly SemaphoreSlim _lock;
    private readonly ILogger<SqliteWindowPositionStore> _logger;

    /// <summary>
    /// The only row this class reads or writes.
    /// </summary>
    private const string ConfigKey = "window_position";

    public SqliteWindowPositionStore(
        SqliteConnectionProvider connectionProvider,
        ILogger<SqliteWindowPositionStore> logger)
    {
        ArgumentNullException.ThrowIfNull(connectionProvider);
        _conn = connectionProvider.Connection;
        _lock = connectionProvider.ConnectionLock;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<(double Left, double Top)?> LoadAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM system_config WHERE key = $key";
            cmd.Parameters.AddWithValue("$key", ConfigKey);
            // A missing row makes ExecuteScalarAsync return null, and a NULL value arrives as
            // DBNull, which the "as string" cast also turns into null.
            var json = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
            if (json is null) return null;

            var pos = JsonSerializer.Deserialize<PositionData>(json);
            return pos is null ? null : (pos.Left, pos.Top);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load window position");
            return null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveAsync(double left, double top, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var json = JsonSerializer.Serialize(new PositionData(left, top));
            await using var cmd = _conn.CreateCommand();
            // The upsert needs key to be unique in system_config; otherwise SQLite rejects the ON
            // CONFLICT clause.
            cmd.CommandText = """
                INSERT INTO system_config (key, value, updated_at)
                VALUES ($key, $value, datetime('now'))
                ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at
                """;
            cmd.Parameters.AddWithValue("$key", ConfigKey);
            cmd.Parameters.AddWithValue("$value", json);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save window position");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The property names become the JSON keys, so renaming them changes the stored format that
    /// LoadAsync reads back.
    /// </summary>
    private sealed record PositionData(double Left, double Top);
}
