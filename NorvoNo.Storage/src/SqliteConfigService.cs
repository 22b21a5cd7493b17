/*
 * Keeps the app configuration as one JSON row in system_config, using the connection and lock
 * borrowed from SqliteConnectionProvider. Each public method takes the lock, calls ReadAsync or
 * WriteAsync or both, and releases the lock in finally. The helpers never take the lock
 * themselves, because the semaphore is not reentrant and taking it twice would deadlock.
 */
using System.Text.Json;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Configuration;
using Microsoft.Data.Sqlite;

namespace NorvoNo.Storage;

/// <summary>
/// Keeps <see cref="NorvoNoConfig"/> as JSON in system_config under its own key. The first read
/// stores a default configuration, so its ClientInstanceId stays the same from run to run.
/// </summary>
public sealed class SqliteConfigService : IConfigService
{
    private const string ConfigKey = "norvono_config";

    private readonly SqliteConnection _conn;
    private readonly SemaphoreSlim _lock;

    public SqliteConfigService(SqliteConnectionProvider connectionProvider)
    {
        ArgumentNullException.ThrowIfNull(connectionProvider);
        _conn = connectionProvider.Connection;
        _lock = connectionProvider.ConnectionLock;
    }

    public async Task<NorvoNoConfig> GetConfigAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var json = await ReadAsync(ct).ConfigureAwait(false);
            if (json is not null)
                return JsonSerializer.Deserialize<NorvoNoConfig>(json)!;

            // No row yet, so the default is written while the lock is still held. A second caller
            // waiting on the lock then reads this same config instead of making another default.
            var config = NorvoNoConfig.CreateDefault();
            await WriteAsync(config, ct).ConfigureAwait(false);
            return config;
        }
        finally { _lock.Release(); }
    }

    public async Task SaveConfigAsync(NorvoNoConfig config, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await WriteAsync(config, ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    public async Task<bool> IsInitializedAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is false only until the first GetConfigAsync call writes the default row, or
            // until a SaveConfigAsync call.
            return await ReadAsync(ct).ConfigureAwait(false) is not null;
        }
        finally { _lock.Release(); }
    }

    // Both helpers run under the lock their caller holds.
    private async Task<string?> ReadAsync(CancellationToken ct)
    {
        await using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM system_config WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", ConfigKey);
        // ExecuteScalarAsync returns null when no row matches, and "as string" passes that null
        // on; callers treat null as not yet stored.
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    private async Task WriteAsync(NorvoNoConfig config, CancellationToken ct)
    {
        await using var cmd = _conn.CreateCommand();
        // This is an upsert. The first write inserts the row; later writes replace value and
        // updated_at from excluded, the row this INSERT proposed. updated_at is SQLite's current
        // UTC time as text.
        cmd.CommandText = """
            INSERT INTO system_config (key, value, updated_at)
            VALUES ($key, $value, datetime('now'))
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at
            """;
        cmd.Parameters.AddWithValue("$key", ConfigKey);
        cmd.Parameters.AddWithValue("$value", JsonSerializer.Serialize(config));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
