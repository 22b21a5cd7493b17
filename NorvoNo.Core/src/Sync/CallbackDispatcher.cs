/*
 * Receives cloud-file platform callbacks, finds the team context registered under the callback's
 * connection key, and runs the matching handler against that team's store, path mapper, server API
 * and storage HTTP client. Request-style notifications for rename, delete and dehydrate must
 * answer the platform with a status code. Their completion counterparts push the change to the
 * server and update the stored file state afterwards. Data fetches are served synchronously by
 * streaming a ranged storage download into the file in aligned chunks, while placeholder listings
 * come from the store or, when it has nothing, from the server tree. File-close completions pass
 * through a per-path debounce and a content-hash comparison before an upload job is queued, and
 * contexts must be registered before callbacks for their connection arrive.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using NorvoNo.Core.Exceptions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sanitization;
using NorvoNo.Core.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Routes CF callbacks from the shared CF connection to the correct team context.
/// Core business logic for FETCH_PLACEHOLDERS, FETCH_DATA, NOTIFY_DELETE,
/// NOTIFY_RENAME, NOTIFY_FILE_CLOSE_COMPLETION, NOTIFY_DEHYDRATE,
/// NOTIFY_DEHYDRATE_COMPLETION, plus cancel variants.
/// </summary>
public sealed class CallbackDispatcher : IAsyncDisposable
{
    /// <summary>
    /// Default debounce delay for <c>NotifyFileClose</c> upload bursts. Two seconds absorbs
    /// the typical MS-Word save pattern (write temp file + atomic rename) without
    /// noticeable user lag. Overridable per-instance via
    /// <c>uploadDebounceDelay</c> for integration tests that need to drive the
    /// debounce window deterministically.
    /// </summary>
    internal static readonly TimeSpan DefaultUploadDebounceDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Outcome codes handed back to the platform: success, generic failure and abort for requests;
    /// not supported, access denied and file exists for rename answers; three transfer statuses for
    /// data fetches; and the two refusal codes that dehydration uses.
    /// </summary>
    private const int StatusSuccess = HResults.S_OK;
    private const int StatusUnspecifiedFailure = HResults.E_FAIL;
    private const int StatusOperationAborted = HResults.ERROR_OPERATION_ABORTED;
    private const int StatusNotSupported = HResults.ERROR_NOT_SUPPORTED;
    private const int StatusAccessDenied = HResults.ERROR_ACCESS_DENIED;
    private const int StatusFileExists = HResults.ERROR_FILE_EXISTS;
    private const int StatusTransferFailed = HResults.STATUS_CLOUD_FILE_UNSUCCESSFUL;
    private const int StatusTransferCancelled = HResults.STATUS_CLOUD_FILE_REQUEST_ABORTED;
    private const int StatusTransferOffline = HResults.STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE;
    private const int StatusDehydratePendingUpload = HResults.STATUS_CLOUD_FILE_IN_USE;
    private const int StatusDehydrateNoRemoteCopy = HResults.STATUS_CLOUD_FILE_NOT_IN_SYNC;

    private readonly ICldApiClient _cldApi;
    private readonly ILogger<CallbackDispatcher> _logger;
    /// <summary>
    /// Team contexts keyed by the connection key carried on every callback. OnCallback reads this
    /// map while registration and removal may run on other threads, hence the concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, TeamSyncContext> _contexts = new();
    /// <summary>
    /// Optional collaborators. Both must be present for file-close uploads to run, and the upload
    /// queue alone enables the pending-upload guard on dehydration.
    /// </summary>
    private readonly IFileHasher? _hasher;
    private readonly IUploadQueue? _uploadQueue;
    /// <summary>
    /// One cancellation source per full local path whose debounce wait is in progress; a newer
    /// close for the same path cancels and replaces the older entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingDebounce = new();
    /// <summary>
    /// Supplies the host allowlist that IsAllowedStorageUrl checks storage URLs against.
    /// </summary>
    private readonly StorageOptions _storageOptions;
    private readonly TimeSpan _uploadDebounceDelay;

    public CallbackDispatcher(
        ICldApiClient cldApi,
        ILogger<CallbackDispatcher> logger,
        IFileHasher? hasher = null,
        IUploadQueue? uploadQueue = null,
        TimeSpan? uploadDebounceDelay = null,
        IOptions<StorageOptions>? storageOptions = null)
    {
        // Only the API client and the logger are required; every other dependency has a fallback
        // or disables a feature.
        _cldApi = cldApi ?? throw new ArgumentNullException(nameof(cldApi));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _hasher = hasher;
        _uploadQueue = uploadQueue;
        // A null delay falls back to the two-second default. The value goes straight to
        // Task.Delay, so a zero delay means the debounce wait ends at once.
        _uploadDebounceDelay = uploadDebounceDelay ?? DefaultUploadDebounceDelay;
        // Without supplied options a default StorageOptions is used, so the allowlist is whatever
        // that type starts with.
        _storageOptions = storageOptions?.Value ?? new StorageOptions();
    }

    /// <summary>Register a team context keyed by its CF connection handle.</summary>
    public void RegisterTeamContext(ulong connectionKey, TeamSyncContext context)
    {
        // Assigning through the indexer replaces any context already bound to this key instead of
        // failing, so re-registering a connection switches its callbacks to the new context.
        _contexts[connectionKey] = context ?? throw new ArgumentNullException(nameof(context));
        _logger.LogDebug("Registered team context for team {TeamId} on connectionHandle {ConnectionHandle}",
            context.TeamId, connectionKey);
    }

    /// <summary>Unregister the team context bound to a connection handle.</summary>
    public void UnregisterTeamContext(ulong connectionKey)
    {
        // Removing an unknown key does nothing. After removal, callbacks for this key are logged
        // and ignored by OnCallback.
        if (_contexts.TryRemove(connectionKey, out var removed))
        {
            _logger.LogDebug("Unregistered team context for team {TeamId}", removed.TeamId);
        }
    }

    /// <summary>Check if a context exists for a connection handle.</summary>
    public bool HasContext(ulong connectionKey) => _contexts.ContainsKey(connectionKey);

    /// <summary>
    /// True while at least one connection has a registered context.
    /// </summary>
    public bool HasAnyContext => !_contexts.IsEmpty;

    /// <summary>
    /// Entry point called from CldApiClient callback delegate.
    /// Routes to the correct team context by ConnectionKey (from CF ConnectionKey field).
    /// </summary>
    public void OnCallback(CfCallbackInfo info, CfCallbackParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(parameters);

        // Every handler needs a team context. Without one, no handler runs and, for request types,
        // no reply is sent from here.
        if (!_contexts.TryGetValue(info.ConnectionKey, out var context))
        {
            _logger.LogWarning(
                "Callback type {Type} for unknown connectionHandle {ConnectionHandle} - ignoring",
                info.CallbackType, info.ConnectionKey);
            return;
        }

        switch (info.CallbackType)
        {
            // Fire-and-forget: the handler replies to the platform itself, and the continuation
            // only logs faults that escaped the handler's own catch blocks.
            case CfCallbackType.FetchPlaceholders:
                _ = HandleFetchPlaceholdersAsync(context, info, parameters, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                            _logger.LogError(t.Exception!,
                                "FETCH_PLACEHOLDERS unhandled exception for team {TeamId}", context.TeamId);
                    }, TaskContinuationOptions.OnlyOnFaulted);
                break;

            // Data fetches run synchronously on the calling thread. OnCallback does not return
            // until the requested range has been transferred or an error reported, and exceptions
            // are logged rather than rethrown into the caller.
            case CfCallbackType.FetchData:
                try
                {
                    HandleFetchDataAsync(context, info, parameters, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "FETCH_DATA unhandled exception for team {TeamId}", context.TeamId);
                }
                break;

            // Cancellations are only logged. Running fetch handlers are not stopped, because they
            // were started with CancellationToken.None.
            case CfCallbackType.CancelFetchPlaceholders:
                _logger.LogDebug("CANCEL_FETCH_PLACEHOLDERS for team {TeamId}", context.TeamId);
                break;

            case CfCallbackType.CancelFetchData:
                _logger.LogDebug("CANCEL_FETCH_DATA for team {TeamId}", context.TeamId);
                break;

            // If the delete handler faults before replying, the continuation sends a generic
            // failure completion so the platform request still receives an answer.
            case CfCallbackType.NotifyDelete:
                _ = HandleNotifyDeleteBlockingAsync(context, info, parameters, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            _logger.LogError(t.Exception!,
                                "NOTIFY_DELETE blocking handler crashed for team {TeamId}", context.TeamId);
                            _ = _cldApi.CompleteRequestAsync(info, StatusUnspecifiedFailure);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                break;

            // The completion handler does the server delete after the platform has already removed
            // the item, so its faults are only logged.
            case CfCallbackType.NotifyDeleteCompletion:
                _ = HandleNotifyDeleteCompletionAsync(context, info, parameters, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                            _logger.LogError(t.Exception!,
                                "NOTIFY_DELETE_COMPLETION unhandled for team {TeamId}", context.TeamId);
                    }, TaskContinuationOptions.OnlyOnFaulted);
                break;

            // Same fallback as for deletes: a crash in the rename check answers the request with a
            // generic failure.
            case CfCallbackType.NotifyRename:
                _ = HandleNotifyRenameBlockingAsync(context, info, parameters, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            _logger.LogError(t.Exception!,
                                "NOTIFY_RENAME blocking handler crashed for team {TeamId}", context.TeamId);
                            _ = _cldApi.CompleteRequestAsync(info, StatusUnspecifiedFailure);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                break;

            case CfCallbackType.NotifyRenameCompletion:
                _ = HandleNotifyRenameCompletionAsync(context, info, parameters, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                            _logger.LogError(t.Exception!,
                                "NOTIFY_RENAME_COMPLETION unhandled for team {TeamId}", context.TeamId);
                    }, TaskContinuationOptions.OnlyOnFaulted);
                break;

            case CfCallbackType.NotifyFileCloseCompletion:
                // The hasher and the upload queue are both needed. If either is missing, close
                // completions are dropped without any log entry.
                if (_hasher is not null && _uploadQueue is not null)
                {
                    _ = HandleFileCloseCompletionAsync(context, info, parameters, CancellationToken.None)
                        .ContinueWith(t =>
                        {
                            if (t.IsFaulted)
                                _logger.LogError(t.Exception!,
                                    "NOTIFY_FILE_CLOSE_COMPLETION unhandled for team {TeamId}", context.TeamId);
                        }, TaskContinuationOptions.OnlyOnFaulted);
                }
                break;

            // A faulted dehydrate check is answered with a failure status through
            // AckDehydrateAsync, the reply this callback type uses in place of
            // CompleteRequestAsync.
            case CfCallbackType.NotifyDehydrate:
                _ = HandleNotifyDehydrateBlockingAsync(context, info, parameters, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            _logger.LogError(t.Exception!,
                                "NOTIFY_DEHYDRATE blocking handler crashed for team {TeamId}", context.TeamId);
                            _ = _cldApi.AckDehydrateAsync(info, StatusUnspecifiedFailure, default);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                break;

            case CfCallbackType.NotifyDehydrateCompletion:
                _ = HandleNotifyDehydrateCompletionAsync(context, info, parameters, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                            _logger.LogError(t.Exception!,
                                "NOTIFY_DEHYDRATE_COMPLETION unhandled for team {TeamId}", context.TeamId);
                    }, TaskContinuationOptions.OnlyOnFaulted);
                break;

            // Any other callback type is logged at debug level and gets no reply.
            default:
                _logger.LogDebug("Unhandled callback type {Type} for team {TeamId}",
                    info.CallbackType, context.TeamId);
                break;
        }
    }

    // Concrete handler implementations

    private async Task HandleFetchPlaceholdersAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        // FETCH_PLACEHOLDERS demands an explicit acknowledgement before the
        // placeholders are transferred.
        await _cldApi.AcknowledgePendingAsync(info).ConfigureAwait(false);

        // From here every path ends in a CompleteRequestAsync call: success, aborted on
        // cancellation, or generic failure for anything else.
        try
        {
            _logger.LogDebug("FETCH_PLACEHOLDERS for {PathHash} (team {TeamId})",
                TelemetryPii.SanitizePath(info.NormalisedPath), context.TeamId);

            // An empty normalised path is the sync root and maps to a null parent id. A non-empty
            // path that the mapper cannot resolve also ends up null.
            var parentItemId = string.IsNullOrEmpty(info.NormalisedPath)
                ? null
                : await context.Mapper.GetItemIdFromPathAsync(
                    context.TeamId, info.NormalisedPath, context.Store, ct).ConfigureAwait(false);

            var children = await context.Store.ListChildrenAsync(
                context.TeamId, parentItemId, ct).ConfigureAwait(false);

            // Stored children take precedence. Only a non-root folder with nothing stored goes to
            // the server; an empty root simply completes with success and no placeholders.
            if (children.Count == 0 && parentItemId != null)
            {
                // Early navigation: fetch tree from server
                var serverItems = await context.Api.GetTreeAsync(parentItemId, ct).ConfigureAwait(false);
                // Tracks names already chosen in this listing, compared case-insensitively, so two
                // server items whose sanitized names differ only by case do not end up with the
                // same local name.
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var resolved = new List<(Item Item, string SafeName)>(serverItems.Count);

                foreach (var item in serverItems)
                {
                    // Each name is sanitized first and then checked against earlier names in this
                    // batch. The resolved name is added before the next item is processed, so
                    // later items collide with it too.
                    var windowsName = WindowsNameSanitizer.ResolveCollision(
                        WindowsNameSanitizer.Sanitize(item.Name), existing);
                    existing.Add(windowsName);
                    resolved.Add((item, windowsName));
                }

                // The placeholder list is built from the same resolved names that are written to
                // the store below.
                var placeholders = resolved.Select(r => new PlaceholderCreateInfo(
                    r.Item.Id, r.SafeName, r.Item.Size,
                    r.Item.IsDirectory, r.Item.Created, r.Item.Updated)).ToArray();

                var parentRelativePath = info.NormalisedPath;
                foreach (var (item, safeName) in resolved)
                {
                    var fullRel = string.IsNullOrEmpty(parentRelativePath)
                        ? safeName
                        : parentRelativePath + @"\" + safeName;
                    // The stored record keeps both the server name and the sanitized local name,
                    // builds the relative path from the parent path, and starts in the Placeholder
                    // hydration state.
                    var state = new LocalFileState(
                        item.Id, context.TeamId, item.ParentId, item.Name, safeName, fullRel,
                        item.IsDirectory, item.Size, item.Sha256, null,
                        HydrationState.Placeholder,
                        item.Created, item.Updated, DateTimeOffset.UtcNow);
                    // State is written before the placeholders are created. If creation then
                    // fails, the store already lists these children, so the next listing of this
                    // folder takes the stored-children branch.
                    await context.Store.UpsertFileStateAsync(state, ct).ConfigureAwait(false);
                }

                if (placeholders.Length > 0)
                {
                    await _cldApi.CreatePlaceholdersAsync(
                        info.FilePath, placeholders, ct).ConfigureAwait(false);
                }
            }
            else if (children.Count > 0)
            {
                // Stored children are sent in batches of at most 500. For example, 1,234 children
                // become three calls of 500, 500 and 234.
                foreach (var batch in children.Chunk(500))
                {
                    var placeholders = batch.Select(c => new PlaceholderCreateInfo(
                        c.ItemId, c.WindowsName, c.Size,
                        c.IsDirectory, c.ServerCreated, c.ServerUpdated)).ToArray();

                    await _cldApi.CreatePlaceholdersAsync(
                        info.FilePath, placeholders, ct).ConfigureAwait(false);
                }
            }

            // Reached after either branch, including the empty-root case where nothing was
            // created.
            await _cldApi.CompleteRequestAsync(info, StatusSuccess).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await _cldApi.CompleteRequestAsync(info, StatusOperationAborted).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FETCH_PLACEHOLDERS failed for {PathHash}",
                TelemetryPii.SanitizePath(info.NormalisedPath));
            await _cldApi.CompleteRequestAsync(info, StatusUnspecifiedFailure)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Serves one fetch by downloading only the required byte range from storage and passing it to
    /// the platform in aligned chunks. The optional range is logged but never requested, and each
    /// failure the method catches is reported as a transfer error status rather than thrown.
    /// </summary>
    private async Task HandleFetchDataAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        // Declared outside the try so the catch blocks can log which item failed; it is still null
        // if the failure came before parsing.
        string? itemId = null;
        try
        {
            _logger.LogInformation(
                "[FETCH] Callback: CK={CK:X16} TK={TK:X16} File={PathHash}",
                info.ConnectionKey, info.TransferKey,
                NorvoNo.Core.Telemetry.TelemetryPii.SanitizePath(info.FilePath));

            // The file identity is turned back into a server item id. An identity that cannot be
            // parsed fails the transfer at once.
            itemId = context.Mapper.ParseItemId(info.FileIdentity);
            if (itemId is null)
            {
                _logger.LogWarning(
                    "[FETCH] Could not parse FileIdentity (len={Len}) for {PathHash}",
                    info.FileIdentity.Length,
                    NorvoNo.Core.Telemetry.TelemetryPii.SanitizePath(info.FilePath));
                await _cldApi.TransferDataErrorAsync(
                    info, StatusTransferFailed, ct).ConfigureAwait(false);
                return;
            }

            var fetchParams = parameters.FetchData;
            if (fetchParams is null)
            {
                _logger.LogWarning("[FETCH] FetchData parameters null for item {ItemId}", itemId);
                await _cldApi.TransferDataErrorAsync(
                    info, StatusTransferFailed, ct).ConfigureAwait(false);
                return;
            }

            // A negative offset, or a zero or negative length, is rejected before any network
            // call.
            if (fetchParams.RequiredFileOffset < 0 || fetchParams.RequiredLength <= 0)
            {
                _logger.LogWarning(
                    "[FETCH] Invalid range: Offset={O}, Length={L} for item {ItemId}",
                    fetchParams.RequiredFileOffset, fetchParams.RequiredLength, itemId);
                await _cldApi.TransferDataErrorAsync(
                    info, StatusTransferFailed, ct).ConfigureAwait(false);
                return;
            }

            _logger.LogDebug(
                "[FETCH] Item={ItemId} RequiredOffset={RO} RequiredLength={RL} OptionalOffset={OO} OptionalLength={OL}",
                itemId, fetchParams.RequiredFileOffset, fetchParams.RequiredLength,
                fetchParams.OptionalFileOffset, fetchParams.OptionalLength);

            _logger.LogDebug("[FETCH] Getting HMAC-signed URL for item {ItemId}", itemId);

            var url = await context.Api.GetFileUrlAsync(itemId, ct).ConfigureAwait(false);

            _logger.LogDebug("[FETCH] Got HMAC-signed URL (length={UrlLen})", url?.Length ?? 0);

            // Reject URLs that aren't on the allowlist before we hand them to HttpClient.
            if (!IsAllowedStorageUrl(url, out var rejectionReason))
            {
                _logger.LogWarning(
                    "[FETCH] Rejecting Storage URL for item {ItemId}: {Reason}",
                    itemId, rejectionReason);
                await _cldApi.TransferDataErrorAsync(
                    info, StatusTransferFailed, ct).ConfigureAwait(false);
                return;
            }

            // The range is offset inclusive to rangeEnd exclusive. For offset 8192 and length
            // 4096, rangeEnd is 12288 and the header below asks for bytes 8192-12287.
            var rangeStart = fetchParams.RequiredFileOffset;
            var rangeLength = fetchParams.RequiredLength;
            var rangeEnd = rangeStart + rangeLength;

            _logger.LogDebug("[FETCH] Storage GET Range={RangeStart}-{RangeEndInclusive}",
                rangeStart, rangeEnd - 1);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // HTTP byte ranges include both ends, hence rangeEnd - 1.
            request.Headers.Range = new RangeHeaderValue(rangeStart, rangeEnd - 1);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // instead of buffered in memory. The send itself uses only the caller's token, not the
            // five-minute limit set up below.
            using var response = await context.StorageHttpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            _logger.LogDebug("[FETCH] Storage response: Status={Status} ContentLength={CL}",
                (int)response.StatusCode, response.Content.Headers.ContentLength);

            // A non-success status throws an HttpRequestException with no socket or IO inner
            // exception, so it is reported as a failed transfer rather than as offline.
            response.EnsureSuccessStatusCode();

            // Stream read timeout - 5 minutes.
            using var streamTimeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // The five-minute limit starts here and covers reading the body plus every
            // TransferData and progress call below. When it expires, the resulting
            // OperationCanceledException is reported as a cancelled transfer.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                ct, streamTimeoutCts.Token);
            var streamCt = linkedCts.Token;
            using var stream = await response.Content.ReadAsStreamAsync(streamCt).ConfigureAwait(false);

            // Holds 4096 * 65 = 266,240 bytes, which is 4096 bytes more than the 262,144-byte cap
            // on a single TransferData call below.
            var buffer = new byte[4096 * 65];
            // bufLen counts the unsent bytes at the start of the buffer, and fileOffset is the
            // file position of buffer[0].
            int bufLen = 0;
            long fileOffset = rangeStart;
            long totalTransferred = 0;
            // Zero means no progress report yet, which forces a report after the first send.
            long lastProgressReportAt = 0;
            bool eofReached = false;

            while (!eofReached)
            {
                // Reads append after the unsent bytes, so each read can fill at most the free tail
                // of the buffer.
                int bytesRead = await stream.ReadAsync(buffer.AsMemory(bufLen, buffer.Length - bufLen), streamCt).ConfigureAwait(false);

                // End of stream: whatever is still buffered is sent as it is, even if shorter than
                // 4096 bytes, and then the loop ends.
                if (bytesRead == 0)
                {
                    if (bufLen > 0)
                    {
                        _logger.LogDebug("[FETCH] Final flush: Offset={Offset} Length={Len} rangeEnd={RE}",
                            fileOffset, bufLen, rangeEnd);
                        await _cldApi.TransferDataAsync(
                            info, buffer.AsMemory(0, bufLen), fileOffset, streamCt).ConfigureAwait(false);
                        totalTransferred += bufLen;
                    }
                    break;
                }

                bufLen += bytesRead;

                // Drains the buffer in as many sends as the rules below allow before reading
                // again.
                while (bufLen > 0)
                {
                    // A send is final when the buffered bytes reach or pass the end of the
                    // requested range. A final send takes everything buffered, with no alignment.
                    bool reachesEof = fileOffset + bufLen >= rangeEnd;
                    int sendLen;
                    if (reachesEof)
                    {
                        sendLen = bufLen;
                    }
                    else
                    {
                        // Away from the range end, only whole 4096-byte blocks are sent. With less
                        // than one block buffered, the inner loop stops and more data is read
                        // first.
                        if (bufLen < 4096)
                        {
                            break;
                        }
                        // Rounds down to whole blocks and caps the send at 256 KiB. For example,
                        // 10,000 buffered bytes give 8,192 sent and 1,808 carried over, and
                        // 266,240 buffered bytes give 262,144 sent and 4,096 carried over.
                        sendLen = (bufLen / 4096) * 4096;
                        if (sendLen > 256 * 1024)
                            sendLen = 256 * 1024;
                    }

                    _logger.LogDebug("[FETCH] TransferData: Offset={Offset} Length={Len} EoF={EoF} Remaining={Rem}",
                        fileOffset, sendLen, reachesEof, rangeEnd - fileOffset - sendLen);

                    await _cldApi.TransferDataAsync(
                        info, buffer.AsMemory(0, sendLen), fileOffset, streamCt).ConfigureAwait(false);

                    // Unsent bytes move to the front so the next read appends after them and
                    // fileOffset again matches buffer[0].
                    int leftover = bufLen - sendLen;
                    if (leftover > 0)
                    {
                        Buffer.BlockCopy(buffer, sendLen, buffer, 0, leftover);
                    }
                    bufLen = leftover;
                    fileOffset += sendLen;
                    totalTransferred += sendLen;

                    // Progress is reported after the first send and then whenever at least
                    // 1,048,576 bytes have moved since the last report. With 262,144-byte sends,
                    // reports follow sends 1, 5 and 9, each giving the running total against
                    // rangeLength.
                    if (totalTransferred - lastProgressReportAt >= 1024 * 1024 || lastProgressReportAt == 0)
                    {
                        await _cldApi.ReportProgressAsync(info, rangeLength, totalTransferred, streamCt).ConfigureAwait(false);
                        lastProgressReportAt = totalTransferred;
                    }

                    // Ends both loops. Any bytes the stream would deliver past the range end are
                    // not read.
                    if (reachesEof)
                    {
                        eofReached = true;
                        break;
                    }
                }
            }
            _logger.LogInformation("[FETCH] Transfer complete: {Total} bytes", totalTransferred);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether from the caller or from the five-minute read limit, is
            // reported with the request-aborted transfer status.
            _logger.LogInformation("[FETCH] Cancelled for item {ItemId}", itemId);
            await _cldApi.TransferDataErrorAsync(info, StatusTransferCancelled, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (IsOfflineError(ex))
        {
            // Only HTTP failures caused by a socket or IO error count as offline; see
            // IsOfflineError.
            _logger.LogWarning(ex, "[FETCH] Network unavailable for item {ItemId}", itemId);
            await _cldApi.TransferDataErrorAsync(info, StatusTransferOffline, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[FETCH] Failed for item {ItemId}: {Msg}", itemId, ex.Message);
            // Any other failure, including a non-success HTTP status, fails the transfer.
            await _cldApi.TransferDataErrorAsync(
                info, StatusTransferFailed, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Storage callback hardening. Reject the cached HMAC URL before
    /// HttpClient touches it if it's not HTTPS, has no host, or its host doesn't match
    /// any allowed pattern. Pattern matching is suffix-based so subdomains of an
    /// allowed host are also permitted (e.g. <c>storage.contoso.com</c> when
    /// pattern is <c>contoso.com</c>).
    /// </summary>
    private bool IsAllowedStorageUrl(string? url, out string? rejectionReason)
    {
        // Checks run in this order: empty, not an absolute URI, not HTTPS, host not allowed. The
        // first failure sets the reason and returns.
        if (string.IsNullOrWhiteSpace(url))
        {
            rejectionReason = "URL is empty";
            return false;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            rejectionReason = "URL is malformed";
            return false;
        }
        // Uri reports the scheme in lower case, so HTTPS written in any case passes and plain http
        // is rejected.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            rejectionReason = $"Scheme {uri.Scheme} is not HTTPS";
            return false;
        }
        var host = uri.Host;
        // A host passes if it equals an allowed entry or ends with a dot followed by that entry,
        // ignoring case. With example.com allowed, example.com and files.example.com pass but
        // notexample.com fails, and an empty allowlist rejects every host.
        var permitted = _storageOptions.AllowedHosts.Any(allowed =>
            host.Equals(allowed, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase));
        if (!permitted)
        {
            rejectionReason = $"Host {host} not in allowlist";
            return false;
        }
        rejectionReason = null;
        return true;
    }

    private async Task HandleNotifyDeleteBlockingAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        // Every delete is allowed at once with success; the server-side delete waits for the
        // completion callback.
        await _cldApi.CompleteRequestAsync(info, StatusSuccess).ConfigureAwait(false);
    }

    private async Task HandleNotifyDeleteCompletionAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        // Missing delete parameters end the handler before the identity is even parsed.
        var deleteParams = parameters.NotifyDelete;
        if (deleteParams is null) return;

        var itemId = context.Mapper.ParseItemId(info.FileIdentity);
        // The path lookup is only a fallback, used when the identity does not parse.
        if (itemId is null && !string.IsNullOrEmpty(deleteParams.RelativePath))
        {
            itemId = await context.Mapper.GetItemIdFromPathAsync(
                context.TeamId, deleteParams.RelativePath, context.Store, ct);
        }
        if (itemId is null)
        {
            _logger.LogWarning("NOTIFY_DELETE_COMPLETION: unknown item at {PathHash}",
                TelemetryPii.SanitizePath(deleteParams.RelativePath));
            return;
        }

        _logger.LogInformation(
            "NOTIFY_DELETE_COMPLETION item {ItemId} team {TeamId}", itemId, context.TeamId);

        try
        {
            // The server is updated first and then local state. If the server call fails with
            // anything other than not-found, local state is kept and the error is only logged.
            await context.Api.DeleteItemAsync(itemId, ct).ConfigureAwait(false);
            await context.Store.DeleteFileStateAsync(itemId, ct).ConfigureAwait(false);
        }
        catch (ItemNotFoundException)
        {
            // An item already gone from the server is treated as deleted, so only the local record
            // is removed.
            _logger.LogDebug("Item {ItemId} already absent on server, removing local state", itemId);
            await context.Store.DeleteFileStateAsync(itemId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "NOTIFY_DELETE_COMPLETION: server delete failed for item {ItemId}", itemId);
        }
    }

    /// <summary>
    /// Decides whether a rename may go ahead, using only paths and stored state; nothing is sent to
    /// the server here.
    /// </summary>
    private async Task HandleNotifyRenameBlockingAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        // Without rename parameters there is nothing to check, so the rename is allowed.
        var renameParams = parameters.NotifyRename;
        if (renameParams is null)
        {
            await _cldApi.CompleteRequestAsync(info, StatusSuccess).ConfigureAwait(false);
            return;
        }
        var sourcePath = renameParams.SourcePath;
        var targetPath = renameParams.TargetPath;

        // The target is checked before the source. A move out of the sync root is answered as not
        // supported, and a move in from outside as access denied.
        if (SyncPathHelper.IsPathOutsideSyncRoot(targetPath, context.LocalPath))
        {
            _logger.LogWarning(
                "NOTIFY_RENAME: blocking cross-boundary move {SrcHash} -> {TgtHash}",
                TelemetryPii.SanitizePath(sourcePath),
                TelemetryPii.SanitizePath(targetPath));
            await _cldApi.CompleteRequestAsync(
                info, StatusNotSupported).ConfigureAwait(false);
            return;
        }
        if (SyncPathHelper.IsPathOutsideSyncRoot(sourcePath, context.LocalPath))
        {
            await _cldApi.CompleteRequestAsync(
                info, StatusAccessDenied).ConfigureAwait(false);
            return;
        }

        // The target name comes from the local-path form of the target, and its parent folder is
        // resolved to a server id; an empty parent path means the team root.
        var targetName = Path.GetFileName(SyncPathHelper.ToLocalPath(context.LocalPath, targetPath));
        var targetParentRelative = SyncPathHelper.GetParentRelativePath(targetPath);
        var targetParentId = string.IsNullOrEmpty(targetParentRelative)
            ? null
            : await context.Mapper.GetItemIdFromPathAsync(
                context.TeamId, targetParentRelative, context.Store, ct).ConfigureAwait(false);

        // Siblings come from stored state under the target parent, not from disk.
        var siblings = await context.Store.ListChildrenAsync(
            context.TeamId, targetParentId, ct).ConfigureAwait(false);
        // A sibling with the same name counts as a collision unless it is the item being renamed,
        // known by its identity or its path. This lets a case-only rename of the same path through,
        // and a rename the engine made itself after a server change, already in the stored state.
        var renamedItemId = context.Mapper.ParseItemId(info.FileIdentity);
        // Example: a stored item at the target named report.txt, with a different id and a path
        // other than the source, returns file-exists. If the identity does not parse,
        // renamedItemId is null and only the source-path match can exempt a sibling.
        var collision = siblings.Any(s =>
            string.Equals(s.WindowsName, targetName, StringComparison.OrdinalIgnoreCase) &&
            s.ItemId != renamedItemId &&
            !string.Equals(s.RelativePath, sourcePath, StringComparison.OrdinalIgnoreCase));
        if (collision)
        {
            _logger.LogWarning(
                "NOTIFY_RENAME: collision at target {TargetHash}",
                TelemetryPii.SanitizePath(targetPath));
            await _cldApi.CompleteRequestAsync(
                info, StatusFileExists).ConfigureAwait(false);
            return;
        }

        // An allowed rename gets success; the server is updated later by the completion handler.
        await _cldApi.CompleteRequestAsync(info, StatusSuccess).ConfigureAwait(false);
    }

    /// <summary>
    /// Pushes a finished rename to the server as a move, a title change or both, then rewrites the
    /// stored record to the new path.
    /// </summary>
    private async Task HandleNotifyRenameCompletionAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        var renameParams = parameters.NotifyRename;
        if (renameParams is null) return;
        var sourcePath = renameParams.SourcePath;
        var targetPath = renameParams.TargetPath;

        // Falls back to looking up the source path when the identity does not parse.
        var itemId = context.Mapper.ParseItemId(info.FileIdentity);
        if (itemId is null)
        {
            itemId = await context.Mapper.GetItemIdFromPathAsync(
                context.TeamId, sourcePath, context.Store, ct).ConfigureAwait(false);
        }
        if (itemId is null)
        {
            _logger.LogWarning("NOTIFY_RENAME_COMPLETION: unknown item at {PathHash}",
                TelemetryPii.SanitizePath(sourcePath));
            return;
        }

        var localState = await context.Store.GetFileStateAsync(itemId, ct).ConfigureAwait(false);
        // A stored state already at the target is a rename the engine made itself to follow the
        // server, so there is nothing to tell the server.
        if (localState is null || localState.RelativePath == targetPath) return;

        // Names compare ordinally, so a case-only change such as a.txt to A.txt counts as a
        // rename. Parent paths compare ignoring case, so a parent that differs only in case is not
        // treated as a move.
        var sourceName = Path.GetFileName(SyncPathHelper.ToLocalPath(context.LocalPath, sourcePath));
        var targetName = Path.GetFileName(SyncPathHelper.ToLocalPath(context.LocalPath, targetPath));
        var sourceParentRel = SyncPathHelper.GetParentRelativePath(sourcePath);
        var targetParentRel = SyncPathHelper.GetParentRelativePath(targetPath);
        var nameChanged = !string.Equals(sourceName, targetName, StringComparison.Ordinal);
        var parentChanged = !string.Equals(sourceParentRel, targetParentRel, StringComparison.OrdinalIgnoreCase);

        _logger.LogInformation(
            "NOTIFY_RENAME_COMPLETION {ItemId}: {SrcHash} -> {TgtHash}",
            itemId, TelemetryPii.SanitizePath(sourcePath), TelemetryPii.SanitizePath(targetPath));

        try
        {
            // The move is sent before the title patch. If the move throws, the title is not
            // patched and the stored record is not touched.
            if (parentChanged)
            {
                // A target folder with no stored state has no known server id, so the move is not
                // sent (it would land in the team root) and local state is not updated.
                var targetParentId = string.IsNullOrEmpty(targetParentRel)
                    ? null
                    : await context.Mapper.GetItemIdFromPathAsync(
                        context.TeamId, targetParentRel, context.Store, ct).ConfigureAwait(false)
                        ?? throw new ItemNotFoundException(targetParentRel, "Target folder has no stored state");
                await context.Api.MoveItemAsync(itemId, targetParentId, ct).ConfigureAwait(false);
            }
            if (nameChanged)
            {
                // The title sent to the server is the local target name.
                await context.Api.PatchItemTitleAsync(itemId, targetName, ct).ConfigureAwait(false);
            }

            // The new parent id is looked up again rather than reused from the move block. Without
            // a parent change, the stored parent id is kept.
            var newParentId = parentChanged
                ? (string.IsNullOrEmpty(targetParentRel)
                    ? null
                    : await context.Mapper.GetItemIdFromPathAsync(
                        context.TeamId, targetParentRel, context.Store, ct))
                : localState.ParentId;

            // ServerName follows the local name only when the name changed; the local name, path,
            // parent and LastSeen are always rewritten.
            var updated = localState with
            {
                WindowsName = targetName,
                ServerName = nameChanged ? targetName : localState.ServerName,
                RelativePath = targetPath,
                ParentId = newParentId,
                LastSeen = DateTimeOffset.UtcNow,
            };
            await context.Store.UpsertFileStateAsync(updated, ct);
        }
        catch (Exception ex)
        {
            // Any failure, including a target folder with no stored state, leaves the stored
            // record at the source path and is only logged.
            _logger.LogError(ex,
                "NOTIFY_RENAME_COMPLETION: server sync failed {SrcHash} -> {TgtHash}",
                TelemetryPii.SanitizePath(sourcePath),
                TelemetryPii.SanitizePath(targetPath));
        }
    }

    /// <summary>
    /// NOTIFY_FILE_CLOSE_COMPLETION handler. Enqueues a server upload only when the
    /// local file's SHA-256 actually differs from the cached LocalContentSha256.
    /// Burst protection: each file path runs through a debounce window so a
    /// save-and-rename sequence (Word's pattern) emits one job, not two.
    /// </summary>
    private async Task HandleFileCloseCompletionAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        // Missing parameters or a deleted file end the handler.
        var closeParams = parameters.NotifyFileClose;
        if (closeParams is null || closeParams.IsDeleted)
        {
            // Deleted files are handled by NotifyDelete; skip.
            return;
        }

        var relativePath = closeParams.RelativePath;
        // The debounce key and the hash input are both the full local path, not the relative one.
        var fullPath = SyncPathHelper.ToLocalPath(context.LocalPath, relativePath);

        // Skipped when nothing exists at the closed path any more.
        if (!File.Exists(fullPath))
        {
            _logger.LogDebug("FileClose: file not found {PathHash}",
                TelemetryPii.SanitizePath(fullPath));
            return;
        }

        // Debounce: cancel any pending emit for this file. This handles the common
        // Word save pattern (primary → rename-copy) and burst-writes by other apps.
        var debounceCts = new CancellationTokenSource();
        // Registers this call as the latest for the path. An older waiter's source is cancelled
        // and disposed inside the update, so its Task.Delay ends with OperationCanceledException.
        // With the two-second default, closes at 0 s and 0.5 s leave only the second, which
        // proceeds at 2.5 s.
        var existing = _pendingDebounce.AddOrUpdate(
            fullPath,
            _ => debounceCts,
            (_, oldCts) =>
            {
                try { oldCts.Cancel(); } catch { }
                oldCts.Dispose();
                return debounceCts;
            });

        if (existing != debounceCts)
        {
            debounceCts.Dispose();
            return;
        }

        try
        {
            // Waits out the debounce delay. Only a later close for the same path, or disposal of
            // the dispatcher, cancels the wait.
            await Task.Delay(_uploadDebounceDelay, debounceCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("FileClose: debounce cancelled for {PathHash}",
                TelemetryPii.SanitizePath(relativePath));
            return;
        }
        finally
        {
            // The key-and-value form removes the entry only if it still maps to this call's
            // source, so a newer close that replaced it keeps its registration.
            _pendingDebounce.TryRemove(new KeyValuePair<string, CancellationTokenSource>(fullPath, debounceCts));
            debounceCts.Dispose();
        }

        try
        {
            // After the wait, the item id is resolved by identity and then by relative path. A
            // file with neither still proceeds, with a null item id.
            var itemId = context.Mapper.ParseItemId(info.FileIdentity);
            if (itemId is null)
            {
                itemId = await context.Mapper.GetItemIdFromPathAsync(
                    context.TeamId, relativePath, context.Store, ct).ConfigureAwait(false);
            }

            // Non-null because of the check in OnCallback. The file is hashed after the debounce,
            // so the hash reflects the latest save.
            var currentSha256 = await _hasher!.ComputeSha256Async(fullPath, ct).ConfigureAwait(false);

            LocalFileState? local = null;
            if (itemId is not null)
            {
                local = await context.Store.GetFileStateAsync(itemId, ct).ConfigureAwait(false);
                // A matching stored local hash means the close changed nothing and no job is
                // queued. A file without stored state always gets a job.
                if (local?.LocalContentSha256 == currentSha256)
                {
                    _logger.LogDebug("FileClose: content unchanged for {PathHash}",
                        TelemetryPii.SanitizePath(relativePath));
                    return;
                }
            }

            // Large files (> 1GB) are logged as warnings but not specially throttled.
            var fileInfo = new FileInfo(fullPath);
            // The threshold is 1,000,000,000 bytes; larger files are only logged and are still
            // queued below.
            if (fileInfo.Length > 1_000_000_000L)
            {
                _logger.LogWarning("FileClose: large file upload queued ({Size} bytes) {PathHash}",
                    fileInfo.Length, TelemetryPii.SanitizePath(fullPath));
            }

            var contentType = Storage.StorageCliOperations.DetectContentType(fullPath);
            // Known items keep their server name and parent. For unknown items, the name comes
            // from the local file and the parent id is null.
            var originalName = local?.ServerName ?? Path.GetFileName(fullPath);
            var parentId = local?.ParentId;

            // Id 0 is passed in, and the id the queue returns is the one logged below. The job
            // starts Pending with no attempts.
            var job = new UploadJob(
                Id: 0,
                ItemId: itemId,
                TeamId: context.TeamId,
                ParentItemId: parentId,
                LocalPath: fullPath,
                OriginalName: originalName,
                ContentType: contentType,
                ComputedSha256: currentSha256,
                FileSize: fileInfo.Length,
                State: UploadJobState.Pending,
                Attempts: 0,
                LastError: null,
                CreatedAt: DateTimeOffset.UtcNow,
                UpdatedAt: DateTimeOffset.UtcNow,
                SyncRootPath: context.LocalPath);

            // The null-forgiving operator relies on the same OnCallback check as the hasher.
            var jobId = await _uploadQueue!.EnqueueAsync(job, ct).ConfigureAwait(false);
            _logger.LogInformation("FileClose: queued upload job {JobId} for {PathHash}",
                jobId, TelemetryPii.SanitizePath(relativePath));
        }
        catch (Exception ex)
        {
            // Failures after the debounce are only logged; no job is queued and nothing here
            // retries.
            _logger.LogError(ex, "FileClose handler failed for {PathHash}",
                TelemetryPii.SanitizePath(relativePath));
        }
    }

    /// <summary>
    /// Decides whether the platform may drop a file's local content, refusing while an upload is
    /// unfinished or no server copy is recorded.
    /// </summary>
    private async Task HandleNotifyDehydrateBlockingAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        // Guard rail: never dehydrate when content isn't safely present on the server.
        var dehyParams = parameters.NotifyDehydrate;
        // Parameters may be missing; the path then comes from the callback info and the reason is
        // Unknown.
        var relativePath = dehyParams?.RelativePath ?? info.NormalisedPath;
        var reason = dehyParams?.Reason ?? DehydrationReason.Unknown;

        _logger.LogInformation(
            "NOTIFY_DEHYDRATE {PathHash} reason={Reason} team={TeamId}",
            TelemetryPii.SanitizePath(relativePath), reason, context.TeamId);

        // The item lookup falls back to the path, as in the other handlers. With no item id, both
        // guards are skipped and dehydration is allowed.
        var itemId = context.Mapper.ParseItemId(info.FileIdentity);
        if (itemId is null && !string.IsNullOrEmpty(relativePath))
        {
            itemId = await context.Mapper.GetItemIdFromPathAsync(
                context.TeamId, relativePath, context.Store, ct).ConfigureAwait(false);
        }

        // First guard: any upload for the item that has not finished, waiting or under way,
        // blocks dehydration. This keeps unsent local edits on disk.
        if (itemId is not null && _uploadQueue is not null)
        {
            // The pending list covers the whole queue and is filtered here by item id and by the
            // four states that mean an upload has not finished.
            var pending = await _uploadQueue.GetPendingAsync(ct).ConfigureAwait(false);
            var hasPending = pending.Any(j => j.ItemId == itemId &&
                j.State is UploadJobState.Pending or UploadJobState.Hashing or UploadJobState.Uploading or UploadJobState.Confirming);
            if (hasPending)
            {
                _logger.LogWarning(
                    "NOTIFY_DEHYDRATE refused: pending upload for item {ItemId} {PathHash}",
                    itemId, TelemetryPii.SanitizePath(relativePath));
                await _cldApi.AckDehydrateAsync(
                    info, StatusDehydratePendingUpload, ct).ConfigureAwait(false);
                return;
            }
        }

        if (itemId is not null)
        {
            var localState = await context.Store.GetFileStateAsync(itemId, ct).ConfigureAwait(false);
            // Second guard: a file whose stored state has no last known server hash is refused.
            // Directories and items with no stored state pass.
            if (localState is not null &&
                localState.LastKnownServerSha256 is null &&
                !localState.IsDirectory)
            {
                _logger.LogWarning(
                    "NOTIFY_DEHYDRATE refused: no confirmed remote copy for item {ItemId} {PathHash}",
                    itemId, TelemetryPii.SanitizePath(relativePath));
                await _cldApi.AckDehydrateAsync(
                    info, StatusDehydrateNoRemoteCopy, ct).ConfigureAwait(false);
                return;
            }
        }

        // Acknowledged with success when neither guard refused.
        await _cldApi.AckDehydrateAsync(info, StatusSuccess, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a finished dehydration in the store.
    /// </summary>
    private async Task HandleNotifyDehydrateCompletionAsync(
        TeamSyncContext context,
        CfCallbackInfo info,
        CfCallbackParameters parameters,
        CancellationToken ct)
    {
        var dehyParams = parameters.NotifyDehydrateCompletion;
        var relativePath = dehyParams?.RelativePath ?? info.NormalisedPath;

        _logger.LogInformation(
            "NOTIFY_DEHYDRATE_COMPLETION {PathHash} wasHydrated={WasHydrated} team={TeamId}",
            TelemetryPii.SanitizePath(relativePath),
            dehyParams?.WasHydrated ?? false, context.TeamId);

        var itemId = context.Mapper.ParseItemId(info.FileIdentity);
        if (itemId is null && !string.IsNullOrEmpty(relativePath))
        {
            itemId = await context.Mapper.GetItemIdFromPathAsync(
                context.TeamId, relativePath, context.Store, ct).ConfigureAwait(false);
        }

        // Only a stored item in the Hydrated state changes. Any other state, or an unknown item,
        // leaves the store as it is.
        if (itemId is not null)
        {
            var localState = await context.Store.GetFileStateAsync(itemId, ct).ConfigureAwait(false);
            if (localState is not null &&
                localState.LocalHydrationState == HydrationState.Hydrated)
            {
                // With the local content hash cleared, a later close-completion check has no
                // stored value to match, so the next close of that file queues an upload job.
                var updated = localState with
                {
                    LocalHydrationState = HydrationState.Placeholder,
                    LocalContentSha256 = null,
                };
                await context.Store.UpsertFileStateAsync(updated, ct).ConfigureAwait(false);
                _logger.LogDebug(
                    "NOTIFY_DEHYDRATE_COMPLETION: updated local state to Placeholder for item {ItemId}",
                    itemId);
            }
        }
    }

    /// <summary>
    /// Socket and IO inner exceptions count as offline. Other HTTP failures, such as the one
    /// EnsureSuccessStatusCode throws, do not.
    /// </summary>
    private static bool IsOfflineError(HttpRequestException ex) =>
        ex.InnerException is System.Net.Sockets.SocketException or IOException;

    /// <summary>
    /// Clearing the contexts sends later callbacks down the unknown-connection path. Each pending
    /// debounce wait is cancelled, so its handler returns without queuing an upload.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _contexts.Clear();
        foreach (var pending in _pendingDebounce.Values)
        {
            pending.Cancel();
            pending.Dispose();
        }
        _pendingDebounce.Clear();
        return ValueTask.CompletedTask;
    }
}
