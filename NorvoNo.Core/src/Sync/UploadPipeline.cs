/*
 * Uploads queued local files to storage. A loop takes jobs from the queue and passes a manual
 * pause gate, a network and config gate, and a concurrency cap before each one. Each job is
 * hashed, checked for conflicts, and sent to storage through a URL from the API only when the
 * server lacks the content. It is then confirmed and recorded in the local store. Network and
 * config events, subscribed in the constructor and removed in Dispose, feed the gate and resize
 * the cap by swapping the semaphore under a lock. Errors become queue failures and upload-failed
 * events: transient for HTTP errors and timeouts, permanent otherwise.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Events;
using NorvoNo.Core.Models;
using NorvoNo.Core.Network;
using NorvoNo.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Drains the upload queue: for each pending job fetches an upload URL from the API,
/// uploads the file to Supabase Storage, and confirms it server-side.
/// </summary>
public sealed partial class UploadPipeline : IDisposable
{
    private readonly IEvmetoApi _api;
    private readonly IUploadQueue _queue;
    private readonly IFileHasher _hasher;
    private readonly ILocalStore _store;
    private readonly ConflictDetector _conflictDetector;
    private readonly HttpClient _storageHttpClient;  // for direct file transfers to Supabase Storage
    private readonly ILogger<UploadPipeline> _logger;
    private readonly IPlaceholderConverter? _placeholderConverter;

    // Network/policy integration
    private readonly Network.INetworkMonitor? _networkMonitor;
    private readonly IConfigChangeNotifier? _configChangeNotifier;
    private readonly ISyncEventBus? _eventBus;
    /// <summary>
    /// Replaced rather than resized by HandleConfigChanged under _semLock. _currentMaxConcurrent
    /// holds the capacity of the instance currently stored here.
    /// </summary>
    private SemaphoreSlim _concurrencySemaphore;
    private readonly object _semLock = new();
    private int _currentMaxConcurrent;
    /// <summary>
    /// Completed while uploads may run. WaitForNetworkResumeAsync installs a fresh incomplete
    /// source before blocking, and network or config events complete whichever instance is current.
    /// It is volatile so event threads and the loop see each other's stores.
    /// </summary>
    private volatile TaskCompletionSource<bool> _networkResumeSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Null until the first ConfigChanged event. Until then ShouldPauseForNetwork applies only the
    /// Offline rule.
    /// </summary>
    private volatile NorvoNoConfig? _latestConfig;

    // Manual pause/resume
    private volatile bool _manuallyPaused;
    /// <summary>
    /// Replaced by a new incomplete source on each pause and completed on resume, so a waiter is
    /// woken only by the ResumeAll that follows the pause it saw.
    /// </summary>
    private volatile TaskCompletionSource<bool> _manualResumeSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>True while uploads are manually paused by the user.</summary>
    public bool IsManuallyPaused => _manuallyPaused;

    /// <summary>
    /// Delay before the next loop pass after an unexpected error in the loop.
    /// </summary>
    private const int RetryDelayBaseMs = 1000;
    private bool _disposed;

    public UploadPipeline(
        IEvmetoApi api,
        IUploadQueue queue,
        IFileHasher hasher,
        ILocalStore store,
        ConflictDetector conflictDetector,
        HttpClient storageHttpClient,
        ILogger<UploadPipeline> logger,
        IPlaceholderConverter? placeholderConverter = null,
        INetworkMonitor? networkMonitor = null,
        IConfigChangeNotifier? configChangeNotifier = null,
        ISyncEventBus? eventBus = null,
        int initialMaxConcurrent = 3)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _conflictDetector = conflictDetector ?? throw new ArgumentNullException(nameof(conflictDetector));
        _storageHttpClient = storageHttpClient ?? throw new ArgumentNullException(nameof(storageHttpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _placeholderConverter = placeholderConverter;
        _networkMonitor = networkMonitor;
        _configChangeNotifier = configChangeNotifier;
        _eventBus = eventBus;

        // Keeps the cap within 1..10, the same range HandleConfigChanged applies. For example, 0
        // becomes 1 and 25 becomes 10.
        var cap = Math.Clamp(initialMaxConcurrent, 1, 10);
        _currentMaxConcurrent = cap;
        _concurrencySemaphore = new SemaphoreSlim(cap, cap);

        _networkResumeSignal.TrySetResult(true); // start unblocked

        // Event handlers run on whatever thread raises the event, which is why the fields they
        // touch are volatile or guarded by _semLock.
        if (_networkMonitor is not null)
            _networkMonitor.NetworkStatusChanged += HandleNetworkStatusChanged;

        if (_configChangeNotifier is not null)
            _configChangeNotifier.ConfigChanged += HandleConfigChanged;
    }

    /// <summary>
    /// Runs until ct is cancelled, then awaits every upload it started before returning. Each pass
    /// clears both pause gates, takes a slot, dequeues one job and starts it without awaiting it.
    /// </summary>
    public async Task RunLoopAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Upload pipeline started (maxConcurrent={Max})", _currentMaxConcurrent);

        // Tasks started by this loop. Completed ones are pruned each pass, so the list holds only
        // running uploads for the final WhenAll.
        var inFlight = new List<Task>();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The manual pause is checked first, so a paused pipeline does not wait on network
                // state. Both waits throw on cancellation, and the filter below turns that into a
                // loop exit.
                await WaitForManualResumeAsync(ct).ConfigureAwait(false);
                await WaitForNetworkResumeAsync(ct).ConfigureAwait(false);

                // Clean up completed tasks
                inFlight.RemoveAll(t => t.IsCompleted);

                // A zero-timeout probe is used so the loop never blocks on a semaphore that
                // HandleConfigChanged may swap. When all slots are busy it polls every 200 ms. The
                // slot is returned to the instance it was taken from, even after a swap.
                var slot = _concurrencySemaphore;
                if (!await slot.WaitAsync(0, ct).ConfigureAwait(false))
                {
                    await Task.Delay(200, ct).ConfigureAwait(false);
                    continue;
                }

                UploadJob? job;
                // If dequeuing throws, the slot taken above is given back before the outer handler
                // logs and backs off. Otherwise each failure would leave one slot permanently
                // taken.
                try
                {
                    job = await _queue.DequeueNextAsync(ct).ConfigureAwait(false);
                }
                catch
                {
                    slot.Release();
                    throw;
                }

                // Empty queue: the slot is returned and the loop sleeps 5 s before polling again.
                if (job is null)
                {
                    slot.Release();
                    await Task.Delay(5000, ct).ConfigureAwait(false);
                    continue;
                }

                // Not awaited here, so up to the cap's number of uploads run at once. The job and
                // the exact semaphore instance it took a slot from go to
                // ProcessJobConcurrentAsync.
                inFlight.Add(ProcessJobConcurrentAsync(job, slot, ct));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of ct ends the loop. Other cancellations, such as an HTTP
                // timeout reaching this level, fall to the general handler and back off.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Upload pipeline unexpected error");
                // A cancellation during the backoff ends the delay without throwing, so the loop
                // exits and still waits for the in-flight uploads.
                await Task.Delay(RetryDelayBaseMs, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }

        if (inFlight.Count > 0)
        {
            _logger.LogInformation("Waiting for {Count} in-flight uploads to complete", inFlight.Count);
            // WhenAll waits for every task, so an exception from one upload surfaces only after
            // all have finished.
            await Task.WhenAll(inFlight).ConfigureAwait(false);
        }

        _logger.LogInformation("Upload pipeline stopped");
    }

    /// <summary>Process a single job (for testing or manual trigger).</summary>
    public async Task<bool> ProcessNextAsync(CancellationToken ct = default)
    {
        // Runs one job inline, bypassing the pause gates and the concurrency semaphore. It returns
        // false only when the queue is empty.
        var job = await _queue.DequeueNextAsync(ct).ConfigureAwait(false);
        if (job is null) return false;
        return await ProcessDequeuedAsync(job, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps ProcessJobAsync with queue bookkeeping: in progress before, done after success, failed
    /// on any error. It returns true for every caught failure, and only cancellation of ct
    /// propagates.
    /// </summary>
    private async Task<bool> ProcessDequeuedAsync(UploadJob job, CancellationToken ct)
    {
        await _queue.MarkInProgressAsync(job.Id, ct).ConfigureAwait(false);
        try
        {
            await ProcessJobAsync(job, ct).ConfigureAwait(false);
            await _queue.MarkDoneAsync(job.Id, ct).ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Transient upload failure job={JobId}", job.Id);
            await _queue.MarkFailedAsync(job.Id, ex.Message, ct).ConfigureAwait(false);
            // job.Attempts + 1 is reported as the number of the attempt that just failed.
            _eventBus?.PublishUploadFailed(new UploadFailedEventArgs(job.Id, job.TeamId, job.OriginalName, ex.Message, isPermanent: false, job.Attempts + 1));
            return true;
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient.Timeout fired (not user cancellation) — treat as transient
            _logger.LogWarning(ex, "Upload timeout job={JobId}", job.Id);
            // Handled like an HTTP error, as transient, but with a fixed message instead of the
            // exception text.
            await _queue.MarkFailedAsync(job.Id, "Request timed out", ct).ConfigureAwait(false);
            _eventBus?.PublishUploadFailed(new UploadFailedEventArgs(job.Id, job.TeamId, job.OriginalName, "Request timed out", isPermanent: false, job.Attempts + 1));
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stopped mid-upload: counted as an attempt, the job goes back to pending so the next
            // start uploads it again, or stays failed if that was its last attempt.
            await _queue.MarkFailedAsync(job.Id, "Stopped before the upload finished", CancellationToken.None).ConfigureAwait(false);
            // Rethrown so the caller sees the cancellation. CancellationToken.None above keeps the
            // already cancelled ct from aborting the failure bookkeeping.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, such as an IO error reading the file, is reported as permanent
            // and counted in UploadErrors.
            _logger.LogError(ex, "Upload failed permanently job={JobId}", job.Id);
            await _queue.MarkFailedAsync(job.Id, ex.Message, ct).ConfigureAwait(false);
            _eventBus?.PublishUploadFailed(new UploadFailedEventArgs(job.Id, job.TeamId, job.OriginalName, ex.Message, isPermanent: true, job.Attempts + 1));
            EvmetoMetrics.UploadErrors.Add(1);
            return true;
        }
    }

    /// <summary>
    /// Idempotent. It unsubscribes both handlers so the monitors stop calling into this pipeline,
    /// then disposes the current semaphore under the same lock HandleConfigChanged swaps it under.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_networkMonitor is not null)
            _networkMonitor.NetworkStatusChanged -= HandleNetworkStatusChanged;

        if (_configChangeNotifier is not null)
            _configChangeNotifier.ConfigChanged -= HandleConfigChanged;

        lock (_semLock)
        {
            _concurrencySemaphore.Dispose();
        }
    }

    /// <summary>
    /// Uploads already started keep running. If the loop reads the flag before the new source is
    /// stored, it awaits the old, completed one and loops again, then blocks on the new one.
    /// </summary>
    public void PauseAll()
    {
        if (_manuallyPaused) return;
        _manuallyPaused = true;
        _manualResumeSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _logger.LogInformation("Upload pipeline manually paused");
        _eventBus?.PublishSyncStateChanged(SyncState.ManuallyPaused, SyncState.Idle);
    }

    /// <summary>
    /// The flag is cleared before the signal completes, so the woken loop's while check exits
    /// instead of blocking again.
    /// </summary>
    public void ResumeAll()
    {
        if (!_manuallyPaused) return;
        _manuallyPaused = false;
        _manualResumeSignal.TrySetResult(true);
        _logger.LogInformation("Upload pipeline manually resumed");
        _eventBus?.PublishSyncStateChanged(SyncState.Idle, SyncState.ManuallyPaused);
    }

    /// <summary>
    /// Seeds the in-memory pause flag from persisted state at startup.
    /// Call once after construction, before the run loop starts.
    /// </summary>
    public void ApplyInitialPauseState(bool manuallyPaused)
    {
        // Only true changes anything; false leaves the constructor's unpaused state. Unlike
        // PauseAll, it publishes no event and logs nothing.
        if (manuallyPaused)
        {
            _manuallyPaused = true;
            _manualResumeSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Loops rather than waiting once, because a pause, resume and pause sequence can complete a
    /// signal while the flag is true again. Cancellation completes the source as cancelled, so the
    /// await throws OperationCanceledException.
    /// </summary>
    private async Task WaitForManualResumeAsync(CancellationToken ct)
    {
        while (_manuallyPaused)
        {
            _logger.LogInformation("Upload pipeline paused: manual pause active");
            var tcs = _manualResumeSignal;
            using (ct.Register(() => tcs.TrySetCanceled(ct)))
                await tcs.Task.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns at once when the policy allows uploads. Otherwise it blocks until an event completes
    /// the signal, then re-checks, because an event alone does not mean the policy now allows
    /// uploads.
    /// </summary>
    private async Task WaitForNetworkResumeAsync(CancellationToken ct)
    {
        while (ShouldPauseForNetwork())
        {
            _logger.LogInformation("Upload pipeline paused: network policy (status={Status}, isWiFi={Wifi})",
                _networkMonitor?.CurrentStatus, _networkMonitor?.IsWiFi);
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The signal is published before awaiting, so a network or config event arriving now
            // completes this instance. The policy is checked again after the store, so an event
            // that arrived between the check above and this store is not missed.
            _networkResumeSignal = tcs;
            if (!ShouldPauseForNetwork()) break;
            using (ct.Register(() => tcs.TrySetCanceled(ct)))
                await tcs.Task.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Without a monitor, uploads never pause for the network. The rules are checked in order:
    /// offline, then metered, then WiFi-only. For example, with SyncOnWiFiOnly true and IsWiFi
    /// false, uploads pause even when the status is neither Offline nor Metered.
    /// </summary>
    private bool ShouldPauseForNetwork()
    {
        if (_networkMonitor is null) return false;
        // Until a config arrives (the hosted service hands on the stored one at start), only
        // Offline pauses uploads; a metered or non-WiFi connection is allowed through.
        var cfg = _latestConfig;
        var status = _networkMonitor.CurrentStatus;
        var isWiFi = _networkMonitor.IsWiFi;

        // Offline
        if (status == NetworkStatus.Offline)
            return true;

        // Metered && policy disallows
        if (status == NetworkStatus.Metered && cfg is not null && !cfg.SyncOnMeteredConnection)
            return true;

        // WiFi-only policy && not WiFi
        if (cfg is not null && cfg.SyncOnWiFiOnly && !isWiFi)
            return true;

        return false;
    }

    /// <summary>
    /// Completes the current resume signal on any change, even a change to Offline. The waiter
    /// re-checks the policy and blocks again if the pause still applies.
    /// </summary>
    private void HandleNetworkStatusChanged(object? sender, NetworkStatusChangedEventArgs args)
    {
        _logger.LogInformation("Network changed: {Prev} → {New}, wifi={Wifi}",
            args.Previous, args.Current, args.IsWiFi);
        _eventBus?.PublishNetworkStatusChanged(args);
        _networkResumeSignal.TrySetResult(true);
    }

    /// <summary>
    /// Stores the config, resizes the concurrency cap, and may wake the network gate. For example,
    /// if MaxConcurrentUploads is 0, it clamps to 1. With a previous cap of 3, a new 1-slot
    /// semaphore is installed, and the old one is disposed if all 3 of its slots are free.
    /// </summary>
    private void HandleConfigChanged(object? sender, NorvoNoConfig newConfig)
    {
        _latestConfig = newConfig;
        var newMax = Math.Clamp(newConfig.MaxConcurrentUploads, 1, 10);

        lock (_semLock)
        {
            if (newMax != _currentMaxConcurrent)
            {
                _logger.LogInformation("MaxConcurrentUploads changed {Old} → {New}",
                    _currentMaxConcurrent, newMax);
                var old = _concurrencySemaphore;
                // Jobs already holding a slot on the old semaphore release it there, so it is
                // disposed only when no slot is taken. Only new acquisitions count against the
                // new limit.
                _concurrencySemaphore = new SemaphoreSlim(newMax, newMax);
                // CurrentCount equals the old capacity only when every slot is free. If a job
                // holds one of 3 slots, the count is 2, and the old instance is kept so that job
                // can release to it.
                if (old.CurrentCount == _currentMaxConcurrent) old.Dispose();
                _currentMaxConcurrent = newMax;
            }
        }

        // Re-evaluate network gate with the new config
        if (!ShouldPauseForNetwork())
            _networkResumeSignal.TrySetResult(true);
    }

    /// <summary>
    /// Runs one job from hash to placeholder update. If the hash is not cached and the source file
    /// is gone, it returns without throwing, and ProcessDequeuedAsync then marks the job done.
    /// </summary>
    private async Task ProcessJobAsync(UploadJob job, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var activity = EvmetoActivitySource.Source.StartActivity(EvmetoActivitySource.UploadJob, System.Diagnostics.ActivityKind.Internal);
        activity?.SetTag(EvmetoActivitySource.Attributes.TeamId, job.TeamId);
        activity?.SetTag(EvmetoActivitySource.Attributes.ItemId, job.ItemId ?? "new");
        activity?.SetTag(EvmetoActivitySource.Attributes.FileExtension, TelemetryPii.GetExtension(job.OriginalName));
        activity?.SetTag(EvmetoActivitySource.Attributes.FileSizeBytes, job.FileSize);
        activity?.SetTag(EvmetoActivitySource.Attributes.UploadAttempts, job.Attempts);

        _eventBus?.PublishUploadStarted(new UploadStartedEventArgs(job.Id, job.TeamId, job.OriginalName, job.FileSize));

        // 1. Compute SHA-256 lazily (may already be cached)
        var sha256 = job.ComputedSha256;
        if (sha256 is null)
        {
            if (!File.Exists(job.LocalPath))
            {
                _logger.LogWarning("Upload source file missing: {PathHash}", TelemetryPii.SanitizePath(job.LocalPath));
                return;
            }
            sha256 = await _hasher.ComputeSha256Async(job.LocalPath, ct).ConfigureAwait(false);
            // The hash is kept on this local copy of the job, which the conflict check and every
            // later step use.
            job = job with { ComputedSha256 = sha256 };
        }

        // 2. Evaluate conflict detection before requesting upload URL
        var decision = await _conflictDetector.DecideAsync(job, _store, ct).ConfigureAwait(false);

        // Only KeepBoth changes the target name and parent. Every other decision, including
        // unrecognised ones, uploads under the job's own name and parent.
        string? targetName;
        string? parentId;
        switch (decision)
        {
            case KeepBoth kb:
                targetName = kb.ConflictName;
                parentId = kb.ParentId;
                _logger.LogInformation("Upload conflict for {PathHash}: uploading as {NameHash}",
                    TelemetryPii.SanitizePath(job.LocalPath), TelemetryPii.HashFileName(kb.ConflictName));
                break;
            case SafeUpdate:
            case NewFile:
            default:
                targetName = job.OriginalName;
                parentId = job.ParentItemId;
                break;
        }

        // 3. Request upload URL / deduplication check
        var req = new UploadUrlRequest(sha256, job.FileSize, job.ContentType, targetName, parentId, false);
        // The request carries the hash and size, so the server can report that it already holds
        // this content.
        var response = await _api.RequestUploadUrlAsync(req, ct).ConfigureAwait(false);

        // 4. Upload to storage if needed
        if (!response.AlreadyExists && response.UploadUrl is not null)
        {
            // Skipped when the server already has the content or returns no URL; the confirm step
            // runs either way. Progress events use the job's FileSize as the total.
            await UploadToStorageAsync(
                job.LocalPath,
                response.UploadUrl,
                job.ContentType,
                job.FileSize,
                bytesTransferred => _eventBus?.PublishUploadProgress(
                    new UploadProgressEventArgs(job.Id, job.TeamId, job.OriginalName, bytesTransferred, job.FileSize)),
                ct).ConfigureAwait(false);
        }

        // 5. Confirm upload
        var confirmReq = new ConfirmUploadRequest(
            Sha256: sha256,
            OriginalName: targetName,
            ContentType: job.ContentType,
            Size: job.FileSize,
            ParentId: parentId,
            TeamId: job.TeamId,
            SourceType: "windows-sync");

        // The returned id can differ from job.ItemId. Local state, old-item deletion and
        // placeholder refresh all key on the returned id.
        var newItemId = await _api.ConfirmUploadAsync(confirmReq, ct).ConfigureAwait(false);

        // 6. Update local state
        if (job.ItemId is not null)
        {
            // Update path: the existing row is rewritten under the new id, then the old-id row is
            // deleted so only one entry remains. If there is no row for the old id, nothing is
            // recorded locally.
            var old = await _store.GetFileStateAsync(job.ItemId, ct).ConfigureAwait(false);
            if (old is not null)
            {
                var updated = old with
                {
                    ItemId = newItemId,
                    LastKnownServerSha256 = sha256,
                    LocalContentSha256 = sha256,
                    LocalHydrationState = HydrationState.Hydrated,
                    LastSeen = DateTimeOffset.UtcNow,
                };
                await _store.UpsertFileStateAsync(updated, ct).ConfigureAwait(false);
                if (newItemId != job.ItemId)
                    await _store.DeleteFileStateAsync(job.ItemId, ct).ConfigureAwait(false);
            }
        }
        else
        {
            // New item: a row is created so later sync passes know the file. A failure here is
            // logged at debug level only and does not fail the upload.
            try
            {
                var fileName = Path.GetFileName(job.LocalPath);
                // For example, root C:\T and file C:\T\a\b.txt give a\b.txt. Without a sync root,
                // only the file name is stored.
                var relativePath = job.SyncRootPath is not null
                    ? Path.GetRelativePath(job.SyncRootPath, job.LocalPath).Replace(Path.DirectorySeparatorChar, '\\')
                    : fileName;
                var newState = new LocalFileState(
                    ItemId: newItemId,
                    TeamId: job.TeamId,
                    ParentId: job.ParentItemId,
                    ServerName: job.OriginalName,
                    WindowsName: fileName,
                    RelativePath: relativePath,
                    IsDirectory: false,
                    Size: job.FileSize,
                    LastKnownServerSha256: sha256,
                    LocalContentSha256: sha256,
                    LocalHydrationState: HydrationState.Hydrated,
                    LastSeen: DateTimeOffset.UtcNow,
                    ServerCreated: DateTimeOffset.UtcNow,
                    ServerUpdated: DateTimeOffset.UtcNow);
                await _store.UpsertFileStateAsync(newState, ct).ConfigureAwait(false);
                _logger.LogDebug("Upload: inserted local state for new item {ItemId}", newItemId);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Upload: could not insert local state for new item {ItemId}", newItemId);
            }
        }

        // 5b. If this was an update (SafeUpdate), delete the old item entry server-side, after its
        // local state is gone, so the server's delete event for it leaves the local file alone
        if (job.ItemId is not null && job.ItemId != newItemId && decision is SafeUpdate)
        {
            // Reached only for a SafeUpdate that produced a new id. The local row for the old id
            // was already removed above. A failed delete is logged and does not undo the upload.
            try
            {
                // best-effort delete of old item version to avoid duplicates
                await _api.DeleteItemAsync(job.ItemId!, ct).ConfigureAwait(false);
                _logger.LogDebug("Deleted old item {OldId} after update to {NewId}", job.ItemId, newItemId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete old item {Id}", job.ItemId);
            }
        }

        _logger.LogInformation("Upload complete: {PathHash} -> item {NewId}", TelemetryPii.SanitizePath(job.LocalPath), newItemId);

        // 7. Refresh placeholder itemId if the file already existed in CF (update path)
        if ((job.ItemId is null || job.ItemId != newItemId)
            && _placeholderConverter is not null
            && File.Exists(job.LocalPath)
            && _placeholderConverter.IsPlaceholder(job.LocalPath))
        {
            // Points the placeholder's stored identity at the new item. It is skipped when the id
            // did not change, the file is gone, or the file is not a placeholder.
            _placeholderConverter.UpdateIdentity(job.LocalPath, newItemId);
        }

        // The measured duration covers every step from hashing through the placeholder update. The
        // metrics below are tagged with the team id.
        sw.Stop();
        _eventBus?.PublishUploadCompleted(new UploadCompletedEventArgs(job.Id, job.TeamId, job.OriginalName, newItemId, sw.Elapsed));
        EvmetoMetrics.FilesUploaded.Add(1, new KeyValuePair<string, object?>("team.id", job.TeamId));
        EvmetoMetrics.UploadDurationSeconds.Record(sw.Elapsed.TotalSeconds, new KeyValuePair<string, object?>("team.id", job.TeamId));
        EvmetoMetrics.UploadSizeBytes.Record(job.FileSize, new KeyValuePair<string, object?>("team.id", job.TeamId));
    }

    /// <summary>
    /// Streams the file with PUT without loading it into memory. EnsureSuccessStatusCode turns a
    /// non-success reply into HttpRequestException, which ProcessDequeuedAsync treats as transient.
    /// </summary>
    private async Task UploadToStorageAsync(string filePath, string url, string contentType,
        long fileSize, Action<long>? onProgress, CancellationToken ct)
    {
        // Open file stream directly for streaming upload (no buffering entire file)
        using var fileStream = File.OpenRead(filePath);

        // Wrap with progress-reporting adapter
        using var progressStream = new ProgressStream(fileStream, onProgress);

        // Use Storage HttpClient to stream directly to Supabase Storage signed URL
        using var request = new HttpRequestMessage(HttpMethod.Put, url)
        {
            Content = new StreamContent(progressStream, bufferSize: 262_144)  // 256KB chunks
        };

        // The declared length comes from the job's FileSize, not from the file on disk. A content
        // type that fails to parse is left unset rather than failing the upload.
        request.Content.Headers.ContentLength = fileSize;
        if (MediaTypeHeaderValue.TryParse(contentType, out var mediaType))
            request.Content.Headers.ContentType = mediaType;

        using var response = await _storageHttpClient.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Streams file bytes and reports cumulative bytes read via callback.</summary>
    private sealed class ProgressStream(Stream inner, Action<long>? onProgress, long reportIntervalBytes = 1_048_576) : Stream
    {
        /// <summary>
        /// Running total of bytes read, and the total at the most recent report.
        /// </summary>
        private long _totalRead;
        private long _lastReportAt;

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        /// <summary>
        /// Read-only wrapper: writes throw, while seeking and position pass straight to the inner
        /// stream.
        /// </summary>
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = inner.Read(buffer, offset, count);
            NotifyProgress(read);
            return read;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            NotifyProgress(read);
            return read;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var read = await inner.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            NotifyProgress(read);
            return read;
        }

        private void NotifyProgress(int bytesRead)
        {
            if (bytesRead <= 0 || onProgress is null) return;
            _totalRead += bytesRead;
            // Reports the first read, then again each time at least reportIntervalBytes more have
            // been read. For example, with the 1 MiB default and 256 KiB reads, reports come at
            // 262,144 bytes, then at 1,310,720, and so on. A final partial amount is reported only
            // if it crosses the interval.
            if (_totalRead - _lastReportAt >= reportIntervalBytes || _lastReportAt == 0)
            {
                onProgress(_totalRead);
                _lastReportAt = _totalRead;
            }
        }

        public override void Flush() => inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("ProgressStream is read-only");
    }
}
