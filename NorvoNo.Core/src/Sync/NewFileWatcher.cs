using System.Collections.Concurrent;
using System.IO;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Telemetry;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace NorvoNo.Core.Sync;

/// <summary>
/// FileSystemWatcher-based sync root watcher for files added by external applications.
/// Debounces events with a settle time, converts new files to cloud placeholders,
/// and enqueues them for upload to the server.
/// </summary>
public sealed class NewFileWatcher : IAsyncDisposable
{
    /// <summary>
    /// Files and directories to always ignore.
    /// </summary>
    private static readonly HashSet<string> IgnoredFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".DS_Store",
        "Thumbs.db",
        "desktop.ini",
        "hiberfil.sys",
        "pagefile.sys",
    };

    /// <summary>
    /// Prefixes for files/directories to ignore (temporary, lock and hidden files).
    /// </summary>
    private static readonly string[] IgnoredPrefixes =
    [
        "~$",          // Word/Excel/PowerPoint temp/lock files
        ".",           // Hidden files (dot-prefixed)
        ".~lock",      // LibreOffice lock files
    ];

    /// <summary>
    /// File extensions to ignore.
    /// </summary>
    private static readonly string[] IgnoredExtensions =
    [
        ".tmp",
        ".crdownload",  // Chrome download incomplete
        ".part",        // Firefox download incomplete
        ".bak",         // Backup files (skip)
        ".swp",         // Vim swap files
        ".swo",         // Vim swap files (numbered)
        ".lnk",         // Windows shortcuts
        ".temp",
    ];

    /// <summary>
    /// Secrets files to ALWAYS ignore — never upload them.
    /// Matched by exact name.
    /// </summary>
    private static readonly string[] SensitiveFileNames =
    [
        ".env",
        ".env.local",
        ".env.production",
        "id_rsa",
        "id_ed25519",
        "id_ecdsa",
        "id_dsa",
        "credentials.json",
        ".htpasswd",
        ".netrc",
        "authorized_keys",
        "known_hosts",
    ];

    /// <summary>
    /// File extensions for private keys and certificates.
    /// </summary>
    private static readonly string[] SensitiveExtensions =
    [
        ".pem",
        ".p12",
        ".pfx",
        ".key",
        ".keystore",
        ".jks",
        ".pkcs12",
    ];

    /// <summary>
    /// One watcher serves one team and one sync root.
    /// </summary>
    private readonly string _teamId;
    private readonly string _syncRootPath;
    private readonly IPlaceholderConverter _converter;
    private readonly IUploadQueue _uploadQueue;
    private readonly Abstractions.ILocalStore _store;
    private readonly ILogger<NewFileWatcher> _logger;
    private readonly TimeSpan _debounceDelay;
    private FileSystemWatcher? _watcher;
    /// <summary>Guards the watcher's restart after an error against a stop running at the same time.</summary>
    private readonly object _watcherLock = new();

    // Key: full path, Value: CancellationTokenSource for debounce
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingDebounce = new();
    /// <summary>
    /// Cancelled on dispose to stop conversions that are already past their delay.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();

    public NewFileWatcher(
        string teamId,
        string syncRootPath,
        IPlaceholderConverter converter,
        IUploadQueue uploadQueue,
        ILocalStore store,
        ILogger<NewFileWatcher> logger,
        TimeSpan? debounceDelay = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentException.ThrowIfNullOrWhiteSpace(syncRootPath);
        _teamId = teamId;
        _syncRootPath = syncRootPath;
        _converter = converter ?? throw new ArgumentNullException(nameof(converter));
        _uploadQueue = uploadQueue ?? throw new ArgumentNullException(nameof(uploadQueue));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Default settle time is 5 seconds after the last event for a path before it is processed.
        _debounceDelay = debounceDelay ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Start watching the sync root directory.
    /// </summary>
    public void Start()
    {
        // Start is a no-op when already running or after dispose, which lets the error handler
        // call it again safely.
        if (_watcher is not null || _disposeCts.IsCancellationRequested)
            return;

        if (!Directory.Exists(_syncRootPath))
        {
            _logger.LogWarning("NewFileWatcher: sync root not found, watcher not started for team {TeamId}", _teamId);
            return;
        }

        _watcher = new FileSystemWatcher(_syncRootPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };

        _watcher.Created += OnFileCreatedOrChanged;
        _watcher.Changed += OnFileCreatedOrChanged;
        _watcher.Renamed += OnRenamed;
        _watcher.Error += OnWatcherError;

        _logger.LogInformation("NewFileWatcher started for team {TeamId} at {PathHash}", _teamId, TelemetryPii.SanitizePath(_syncRootPath));
    }

    /// <summary>
    /// Stop watching and release resources.
    /// </summary>
    public async ValueTask StopAsync()
    {
        lock (_watcherLock)
        if (_watcher is not null)
        {
            // Events are stopped before Dispose so no handler runs against a watcher being torn
            // down.
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
        }

        // Cancelling pending delays keeps queued paths from being processed after stop.
        foreach (var cts in _pendingDebounce.Values)
        {
            cts.Cancel();
            cts.Dispose();
        }
        _pendingDebounce.Clear();

        _logger.LogDebug("NewFileWatcher stopped for team {TeamId}", _teamId);
        await Task.CompletedTask.ConfigureAwait(false);
    }

    // ── Event handlers ──────────────────────────────────────────────────

    private void OnFileCreatedOrChanged(object sender, FileSystemEventArgs e)
    {
        // Skip directories (only files)
        try
        {
            // Directory events are dropped; only files are converted. A folder created or moved in
            // brings files that raise no event of their own, so each is taken as a new file. If
            // the check throws, the event is dropped too.
            if (Directory.Exists(e.FullPath))
            {
                if (e.ChangeType == WatcherChangeTypes.Created)
                    foreach (var file in Directory.EnumerateFiles(e.FullPath, "*", SearchOption.AllDirectories))
                        OnFileCreatedOrChanged(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(file)!, Path.GetFileName(file)));
                return;
            }
        }
        catch
        {
            return; // Race condition — directory may have been deleted
        }

        // Ignored paths are never scheduled; sensitive ones are logged so the user can see why
        // they did not sync.
        if (ShouldIgnore(e.FullPath))
        {
            LogIfSensitive(e.FullPath);
            return;
        }
        ScheduleDebounce(e.FullPath);
    }

    /// <summary>
    /// Only the new name is checked, so a temp file renamed to its final name is processed as a new
    /// file.
    /// </summary>
    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        try
        {
            if (Directory.Exists(e.FullPath))
                return;
        }
        catch
        {
            return;
        }

        if (ShouldIgnore(e.FullPath))
        {
            LogIfSensitive(e.FullPath);
            return;
        }
        ScheduleDebounce(e.FullPath);
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // The watcher is recreated after an error; if the root no longer exists, Start only logs
        // and the watcher stays off. A watcher that a stop (or an earlier restart) has already
        // replaced is not restarted.
        _logger.LogWarning(e.GetException(), "FileSystemWatcher error for team {TeamId} - attempting restart", _teamId);
        try
        {
            lock (_watcherLock)
            {
                if (!ReferenceEquals(sender, _watcher)) return;
                _watcher?.Dispose();
                _watcher = null;
                Start();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart FileSystemWatcher for team {TeamId}", _teamId);
        }
    }

    // ── Debounce & processing ───────────────────────────────────────────

    private void ScheduleDebounce(string fullPath)
    {
        var newCts = new CancellationTokenSource();

        // If a delay is already pending for the path, it is cancelled and replaced, so its task
        // exits without processing.
        _pendingDebounce.AddOrUpdate(
            fullPath,
            _ => newCts,
            (_, existing) =>
            {
                try { existing.Cancel(); } catch { }
                existing.Dispose();
                return newCts;
            });

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_debounceDelay, newCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return; // Replaced by a newer event
            }
            finally
            {
                // Removes the entry only if it still maps to this task's token, so a newer
                // replacement is not removed by an older task.
                _pendingDebounce.TryRemove(new KeyValuePair<string, CancellationTokenSource>(fullPath, newCts));
                newCts.Dispose();
            }

            // Processing uses the dispose token, not the per-path token, so a new event after the
            // delay does not cancel a conversion already started.
            await ProcessFileAsync(fullPath, _disposeCts.Token).ConfigureAwait(false);
        }, newCts.Token);
    }

    /// <summary>
    /// Turns a settled file into a placeholder and queues it for upload; each outcome is logged and
    /// counted as success, skipped or error.
    /// </summary>
    private async Task ProcessFileAsync(string fullPath, CancellationToken ct)
    {
        // Check file still exists after debounce delay
        if (!File.Exists(fullPath))
        {
            _logger.LogDebug("NewFileWatcher: file gone before processing {PathHash}", TelemetryPii.SanitizePath(fullPath));
            return;
        }

        // Skip if already a placeholder (e.g., server-synced file)
        if (_converter.IsPlaceholder(fullPath))
        {
            _logger.LogInformation("NewFileWatcher: already placeholder, skipping {PathHash}", TelemetryPii.SanitizePath(fullPath));
            RecordMetric("skipped");
            return;
        }

        using var activity = EvmetoActivitySource.Source.StartActivity(EvmetoActivitySource.NewFileConvert);
        activity?.SetTag(EvmetoActivitySource.Attributes.TeamId, _teamId);

        try
        {
            var result = await _converter.ConvertAsync(fullPath, _teamId, ct).ConfigureAwait(false);

            // The converter can also report a placeholder, such as one that became a placeholder
            // after the check above.
            if (result.AlreadyPlaceholder)
            {
                _logger.LogInformation("NewFileWatcher: already placeholder {PathHash}", TelemetryPii.SanitizePath(fullPath));
                RecordMetric("skipped");
                return;
            }

            if (!result.Converted)
            {
                _logger.LogWarning("NewFileWatcher: conversion failed for {PathHash}: {Error}",
                    TelemetryPii.SanitizePath(fullPath), result.ErrorMessage);
                RecordMetric("error");
                return;
            }

            _logger.LogInformation("NewFileWatcher: converted to placeholder {PathHash}", TelemetryPii.SanitizePath(fullPath));
            RecordMetric("success");

            // Enqueue for upload to server
            await EnqueueUploadAsync(fullPath, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("NewFileWatcher: processing cancelled for {PathHash}", TelemetryPii.SanitizePath(fullPath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "NewFileWatcher: unhandled error processing {PathHash}", TelemetryPii.SanitizePath(fullPath));
            RecordMetric("error");
        }
    }

    private async Task EnqueueUploadAsync(string fullPath, CancellationToken ct)
    {
        try
        {
            var windowsName = Path.GetFileName(fullPath);
            // The folder the file was dropped into is the parent it is uploaded under.
            var parentRelativePath = SyncPathHelper.GetParentRelativePath(Path.GetRelativePath(_syncRootPath, fullPath));
            var contentType = Storage.StorageCliOperations.DetectContentType(fullPath);
            // Size stays 0 if the file cannot be read at this point; the job is still queued.
            long fileSize = 0;
            try { fileSize = new FileInfo(fullPath).Length; } catch { }

            var job = new UploadJob(
                Id: 0,
                ItemId: null,
                TeamId: _teamId,
                ParentItemId: string.IsNullOrEmpty(parentRelativePath)
                    ? null
                    : await new PathItemIdMapper().GetItemIdFromPathAsync(_teamId, parentRelativePath, _store, ct).ConfigureAwait(false),
                LocalPath: fullPath,
                OriginalName: windowsName,
                ContentType: contentType,
                ComputedSha256: null,
                FileSize: fileSize,
                State: UploadJobState.Pending,
                Attempts: 0,
                LastError: null,
                CreatedAt: DateTimeOffset.UtcNow,
                UpdatedAt: DateTimeOffset.UtcNow,
                SyncRootPath: _syncRootPath);

            var jobId = await _uploadQueue.EnqueueAsync(job, ct).ConfigureAwait(false);
            _logger.LogDebug("NewFileWatcher: enqueued upload job {JobId} for {PathHash}", jobId, TelemetryPii.SanitizePath(fullPath));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NewFileWatcher: failed to enqueue upload for {PathHash}", TelemetryPii.SanitizePath(fullPath));
            // The file is a placeholder already, so no later event queues it: the enqueue is tried
            // again after the settle time, until it succeeds or the watcher is disposed.
            await Task.Delay(_debounceDelay, ct).ConfigureAwait(false);
            await EnqueueUploadAsync(fullPath, ct).ConfigureAwait(false);
        }
    }

    // ── Filters ─────────────────────────────────────────────────────────

    public static bool ShouldIgnore(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
            return true;

        // Check if any path segment is .git (case-insensitive)
        if (fullPath.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            return true;

        var fileName = Path.GetFileName(fullPath);
        if (string.IsNullOrEmpty(fileName))
            return true;

        // Exact name match
        if (IgnoredFileNames.Contains(fileName))
            return true;

        // Prefix match
        foreach (var prefix in IgnoredPrefixes)
        {
            // The "." prefix already covers every dot-name, including ".~lock" files and dot-named
            // secrets such as ".env".
            if (fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Extension match
        var ext = Path.GetExtension(fileName);
        if (!string.IsNullOrEmpty(ext))
        {
            foreach (var ignoredExt in IgnoredExtensions)
            {
                if (ext.Equals(ignoredExt, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        // Sensitive files — never upload
        if (IsSensitiveFile(fileName))
            return true;

        return false;
    }

    /// <summary>
    /// Returns true if the file is considered sensitive (secrets) and should
    /// never be uploaded.
    /// </summary>
    public static bool IsSensitiveFile(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return false;

        // Exact name match
        if (SensitiveFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
            return true;

        // Extension match
        var ext = Path.GetExtension(fileName);
        if (!string.IsNullOrEmpty(ext) && SensitiveExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Logs only the hash of the name and never the name itself, since the file holds secrets.
    /// </summary>
    private void LogIfSensitive(string fullPath)
    {
        var fileName = Path.GetFileName(fullPath);
        if (string.IsNullOrEmpty(fileName))
            return;

        if (SensitiveFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "Sensitive file skipped (not uploaded): {NameHash}. Sync root should not contain secrets.",
                TelemetryPii.HashFileName(fileName));
            return;
        }

        var ext = Path.GetExtension(fileName);
        if (!string.IsNullOrEmpty(ext) && SensitiveExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "Sensitive file skipped (not uploaded): {NameHash} ext={Ext}. Sync root should not contain secrets.",
                TelemetryPii.HashFileName(fileName), ext);
        }
    }

    // ── Metrics ─────────────────────────────────────────────────────────

    private void RecordMetric(string result)
    {
        EvmetoMetrics.NewFileConversions.Add(1,
            new KeyValuePair<string, object?>("team.id", _teamId),
            new KeyValuePair<string, object?>("result", result));
    }

    // ── IAsyncDisposable ────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops conversions already running before the watcher and pending delays
        // are torn down.
        _disposeCts.Cancel();
        await StopAsync().ConfigureAwait(false);
        _disposeCts.Dispose();
    }
}
