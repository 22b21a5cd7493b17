/*
 * Keeps upload jobs as rows of the upload_queue table and moves each row through text states.
 * EnqueueAsync adds a 'pending' row with zero attempts. DequeueNextAsync hands back the oldest
 * pending row that is still under MaxRetryAttempts, and the MarkInProgressAsync, MarkDoneAsync and
 * MarkFailedAsync methods then rewrite that row's state, attempts and error. The remaining queries
 * read the table for status views and daily totals, or delete old finished rows. Every public
 * method takes the shared semaphore before touching the connection and releases it in finally, so
 * calls from any thread run one at a time.
 */
using System.Data;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Telemetry;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Storage;

/// <summary>
/// Persists upload jobs to the workspace SQLite database so that uploads survive
/// application restarts. A shared <see cref="SemaphoreSlim"/> serialises access to
/// the single shared <see cref="SqliteConnection"/>.
/// </summary>
public sealed class SqliteUploadQueue : IUploadQueue
{
    private readonly SqliteConnection _conn;
    private readonly SemaphoreSlim _lock;
    private readonly ILogger<SqliteUploadQueue> _logger;

    /// <summary>Gets the maximum number of retry attempts per job.</summary>
    public int MaxRetryAttempts { get; } = 5;

    /// <summary>
    /// The connection and lock come from the provider and are shared with every other store built
    /// on it, so holding _lock is what keeps this class's commands from interleaving with theirs on
    /// the one connection.
    /// </summary>
    public SqliteUploadQueue(SqliteConnectionProvider connectionProvider, ILogger<SqliteUploadQueue> logger)
    {
        ArgumentNullException.ThrowIfNull(connectionProvider);
        _conn = connectionProvider.Connection;
        _lock = connectionProvider.ConnectionLock;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // -------------------------------------------------------------------------
    // Enqueue
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<long> EnqueueAsync(UploadJob job, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(job);

        // The wait sits before the try on purpose: a cancelled wait never took the semaphore, so
        // it must not reach the Release in finally; every method here follows the same pattern.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // The trailing SELECT returns the rowid just inserted, which becomes the job id;
            // holding the lock means no other insert on this connection can run between the two
            // statements and change it.
            cmd.CommandText = """
                INSERT INTO upload_queue
                    (item_id, team_id, parent_id, local_path, computed_sha256, file_size,
                     state, attempts, last_error, created_at, updated_at,
                     original_name, content_type, sync_root_path)
                VALUES
                    ($itemId, $teamId, $parentId, $localPath, $sha256, $size,
                     'pending', 0, NULL, $now, $now,
                     $originalName, $contentType, $syncRootPath);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("$itemId", (object?)job.ItemId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$teamId", job.TeamId);
            cmd.Parameters.AddWithValue("$parentId", (object?)job.ParentItemId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$localPath", job.LocalPath);
            cmd.Parameters.AddWithValue("$sha256", (object?)job.ComputedSha256 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$size", job.FileSize);
            // Round-trip "O" strings of a UTC DateTimeOffset all have the same width and the
            // +00:00 offset, so the plain text comparisons on created_at and updated_at elsewhere
            // in this class follow time order.
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            // Empty or null optional strings are stored as NULL, and ReadJob turns NULL back into
            // defaults: the file name of LocalPath, or "application/octet-stream".
            cmd.Parameters.AddWithValue("$originalName", string.IsNullOrEmpty(job.OriginalName) ? (object)DBNull.Value : job.OriginalName);
            cmd.Parameters.AddWithValue("$contentType", string.IsNullOrEmpty(job.ContentType) ? (object)DBNull.Value : job.ContentType);
            cmd.Parameters.AddWithValue("$syncRootPath", string.IsNullOrEmpty(job.SyncRootPath) ? (object)DBNull.Value : job.SyncRootPath);

            var id = (long)(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            // The queue-depth counter goes up by one per enqueued row and comes down in
            // MarkDoneAsync.
            EvmetoMetrics.UploadQueueDepth.Add(1);
            _logger.LogDebug("Enqueued upload job {Id} for {PathHash}", id, TelemetryPii.SanitizePath(job.LocalPath));
            return id;
        }
        finally
        {
            _lock.Release();
        }
    }

    // -------------------------------------------------------------------------
    // Dequeue
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<UploadJob?> DequeueNextAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // Reading does not change the row, so it stays 'pending' until MarkInProgressAsync
            // runs, and a second call before then returns the same job. MarkFailedAsync leaves
            // created_at alone, so a retried job keeps its original place at the front of the
            // order.
            cmd.CommandText = """
                SELECT id, item_id, team_id, parent_id, local_path, computed_sha256,
                       file_size, state, attempts, last_error, created_at, updated_at,
                       original_name, content_type, sync_root_path
                FROM upload_queue
                WHERE state = 'pending'
                  AND attempts < $maxAttempts
                ORDER BY created_at ASC
                LIMIT 1
                """;
            // Rows whose attempts have reached the limit are skipped even if their state still
            // reads 'pending'.
            cmd.Parameters.AddWithValue("$maxAttempts", MaxRetryAttempts);

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
                return null;

            return ReadJob(reader);
        }
        finally
        {
            _lock.Release();
        }
    }

    // -------------------------------------------------------------------------
    // State transitions
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task MarkInProgressAsync(long jobId, CancellationToken ct = default)
        => await UpdateStateAsync(jobId, "uploading", null, ct).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task MarkDoneAsync(long jobId, CancellationToken ct = default)
    {
        // UpdateStateAsync takes _lock itself, so this call is made without holding the semaphore;
        // SemaphoreSlim is not reentrant and would block on a second wait.
        await UpdateStateAsync(jobId, "done", null, ct).ConfigureAwait(false);
        // Runs only once the row update has completed, because an exception above skips it.
        EvmetoMetrics.UploadQueueDepth.Add(-1);
    }

    /// <inheritdoc />
    public async Task MarkFailedAsync(long jobId, string error, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // SQLite evaluates every SET expression against the old row, so the CASE sees attempts
            // before the increment. With the limit of 5, a row at 3 attempts goes to 4 and back to
            // 'pending'; a row at 4 goes to 5 and becomes 'failed'.
            cmd.CommandText = """
                UPDATE upload_queue
                SET state      = CASE WHEN attempts + 1 >= $maxAttempts THEN 'failed' ELSE 'pending' END,
                    attempts   = attempts + 1,
                    last_error = $error,
                    updated_at = $now
                WHERE id = $id
                """;
            cmd.Parameters.AddWithValue("$id", jobId);
            cmd.Parameters.AddWithValue("$maxAttempts", MaxRetryAttempts);
            // A null message is stored as "Unknown error", so failures recorded here always carry
            // some text.
            cmd.Parameters.AddWithValue("$error", error ?? "Unknown error");
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    // -------------------------------------------------------------------------
    // Query
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<IReadOnlyList<UploadJob>> GetPendingAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // Only 'done' rows are excluded, so failed and in-progress rows are listed too,
            // whatever their attempt count.
            cmd.CommandText = """
                SELECT id, item_id, team_id, parent_id, local_path, computed_sha256,
                       file_size, state, attempts, last_error, created_at, updated_at,
                       original_name, content_type, sync_root_path
                FROM upload_queue
                WHERE state NOT IN ('done')
                ORDER BY created_at ASC
                """;

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var results = new List<UploadJob>();
            while (await reader.ReadAsync(ct))
                results.Add(ReadJob(reader));

            return results;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<UploadJob>> GetRecentFailedAsync(int limit = 20, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // Newest failures come first, ordered by their last update, which MarkFailedAsync sets
            // on each failure.
            cmd.CommandText = """
                SELECT id, item_id, team_id, parent_id, local_path, computed_sha256,
                       file_size, state, attempts, last_error, created_at, updated_at,
                       original_name, content_type, sync_root_path
                FROM upload_queue
                WHERE state = 'failed'
                ORDER BY updated_at DESC
                LIMIT $limit
                """;
            cmd.Parameters.AddWithValue("$limit", limit);

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var results = new List<UploadJob>();
            while (await reader.ReadAsync(ct))
                results.Add(ReadJob(reader));

            return results;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<UploadJob>> GetQueuePreviewAsync(int limit = 10, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // Unlike DequeueNextAsync, in-progress rows are included, so the preview shows current
            // work together with what is waiting.
            cmd.CommandText = """
                SELECT id, item_id, team_id, parent_id, local_path, computed_sha256,
                       file_size, state, attempts, last_error, created_at, updated_at,
                       original_name, content_type, sync_root_path
                FROM upload_queue
                WHERE state IN ('pending', 'uploading')
                  AND attempts < $maxAttempts
                ORDER BY created_at ASC
                LIMIT $limit
                """;
            cmd.Parameters.AddWithValue("$limit", limit);
            cmd.Parameters.AddWithValue("$maxAttempts", MaxRetryAttempts);

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var results = new List<UploadJob>();
            while (await reader.ReadAsync(ct))
                results.Add(ReadJob(reader));

            return results;
        }
        finally
        {
            _lock.Release();
        }
    }

    // -------------------------------------------------------------------------
    // Housekeeping
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task ClearCompletedAsync(TimeSpan olderThan, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // For olderThan of one day, the cutoff is the UTC time 24 hours ago in the same "O"
            // format, so the text comparison below selects rows updated before it.
            var cutoff = (DateTimeOffset.UtcNow - olderThan).ToString("O");
            await using var cmd = _conn.CreateCommand();
            // Pending and in-progress rows are never deleted here, however old they are.
            cmd.CommandText = """
                DELETE FROM upload_queue
                WHERE state IN ('done', 'failed')
                  AND updated_at < $cutoff
                """;
            cmd.Parameters.AddWithValue("$cutoff", cutoff);
            var deleted = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            if (deleted > 0)
                _logger.LogDebug("Cleared {Count} completed upload jobs", deleted);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<int> GetDoneTodayCountAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // Both sides are converted to the machine's local calendar day, so "today" follows
            // local midnight rather than UTC.
            cmd.CommandText = """
                SELECT COUNT(*) FROM upload_queue
                WHERE state = 'done'
                  AND DATE(updated_at, 'localtime') = DATE('now', 'localtime')
                """;
            // COUNT always returns a number, even when no rows match.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<long> GetBytesTransferredTodayAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // COALESCE turns the NULL that SUM gives over no rows into 0, so the conversion below
            // does not receive DBNull.
            cmd.CommandText = """
                SELECT COALESCE(SUM(file_size), 0) FROM upload_queue
                WHERE state = 'done'
                  AND DATE(updated_at, 'localtime') = DATE('now', 'localtime')
                """;
            return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        }
        finally
        {
            _lock.Release();
        }
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    private async Task UpdateStateAsync(long jobId, string state, string? error, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = _conn.CreateCommand();
            // Shared by MarkInProgressAsync and MarkDoneAsync: attempts is left unchanged, and
            // because both pass a null error, last_error is overwritten with NULL, which drops any
            // message from an earlier failure.
            cmd.CommandText = """
                UPDATE upload_queue
                SET state      = $state,
                    last_error = $error,
                    updated_at = $now
                WHERE id = $id
                """;
            cmd.Parameters.AddWithValue("$id", jobId);
            cmd.Parameters.AddWithValue("$state", state);
            cmd.Parameters.AddWithValue("$error", error ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Column ordinals follow the SELECT lists above, where sync_root_path comes last at index 14,
    /// so any change to those lists must keep this order. A state text not in the switch, 'pending'
    /// included, maps to Pending.
    /// </summary>
    private static UploadJob ReadJob(SqliteDataReader reader) => new(
        Id: reader.GetInt64(0),
        ItemId: reader.IsDBNull(1) ? null : reader.GetString(1),
        TeamId: reader.GetString(2),
        ParentItemId: reader.IsDBNull(3) ? null : reader.GetString(3),
        LocalPath: reader.GetString(4),
        OriginalName: reader.IsDBNull(12) ? Path.GetFileName(reader.GetString(4)) : reader.GetString(12),
        ContentType: reader.IsDBNull(13) ? "application/octet-stream" : reader.GetString(13),
        ComputedSha256: reader.IsDBNull(5) ? null : reader.GetString(5),
        FileSize: reader.GetInt64(6),
        State: reader.GetString(7) switch
        {
            "hashing" => UploadJobState.Hashing,
            "uploading" => UploadJobState.Uploading,
            "confirming" => UploadJobState.Confirming,
            "done" => UploadJobState.Done,
            "failed" => UploadJobState.Failed,
            _ => UploadJobState.Pending,
        },
        Attempts: (int)reader.GetInt64(8),
        LastError: reader.IsDBNull(9) ? null : reader.GetString(9),
        CreatedAt: DateTimeOffset.Parse(reader.GetString(10)),
        UpdatedAt: DateTimeOffset.Parse(reader.GetString(11)),
        SyncRootPath: reader.IsDBNull(14) ? null : reader.GetString(14)
    );
}
