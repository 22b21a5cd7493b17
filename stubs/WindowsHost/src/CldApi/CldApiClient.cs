// Stands in for Windows: the Cloud Files API (cldapi.dll) and its filesystem filter. A placeholder
// is a plain file or folder under a registered sync root whose identity and state live in its
// extended attributes; a file's content is dropped by making it sparse at its full size. While a
// root is connected, a FileSystemWatcher on it raises the notifications the filter would raise
// (delete, rename, close after a write of a placeholder). What it cannot do: intercept a plain
// read of a dehydrated file to fetch its content; only HydratePlaceholderAsync fetches.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Telemetry;

namespace NorvoNo.Interop.CldApi;

public sealed class CldApiClient : ICldApiClient, IAsyncDisposable
{
    // HRESULTs Windows answers with in the same situations.
    private const int HrFileNotFound = unchecked((int)0x80070002);
    private const int HrProviderNotRunning = unchecked((int)0x8007016A);
    private const int HrNotACloudFile = unchecked((int)0x80070178);
    private const int HrNotInSync = unchecked((int)0x80070179);
    private const int HrAlreadyConnected = unchecked((int)0x8007017A);
    private const int HrNotUnderSyncRoot = unchecked((int)0x80070180);
    private const int HrPinned = unchecked((int)0x80070187);
    private const int HrInvalidRequest = unchecked((int)0x8007017C);
    private const int HrSharingViolation = unchecked((int)0x80070020);

    /// <summary>How long a blocking notification waits for its answer, as the filter does.</summary>
    private static readonly TimeSpan CallbackTimeout = TimeSpan.FromSeconds(60);

    // Shared by every instance, like the connection registry of the Windows client.
    private static readonly ConcurrentDictionary<ulong, Connection> s_connections = new();
    private static readonly ConcurrentDictionary<long, PendingRequest> s_requests = new();
    private static long s_nextConnectionKey = 0x1000;
    private static long s_nextRequestKey;

    private readonly ILogger<CldApiClient> _logger;

    public CldApiClient(ILogger<CldApiClient> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private sealed class Connection
    {
        public required ulong Key { get; init; }
        public required string RootPath { get; init; }
        public required CfCallbackHandler Handler { get; init; }
        public required FileSystemWatcher Watcher { get; init; }
        public required Channel<FileSystemEventArgs> Events { get; init; }
        public Task? Pump { get; set; }

        /// <summary>The content stamp each changed placeholder was last reported with.</summary>
        public ConcurrentDictionary<string, string> Reported { get; } = new(StringComparer.Ordinal);

        /// <summary>Placeholders under the root by relative path, so a deleted one is still known.</summary>
        public ConcurrentDictionary<string, (byte[] Identity, bool IsDirectory)> Known { get; } =
            new(StringComparer.Ordinal);
    }

    private sealed class PendingRequest
    {
        public TaskCompletionSource<int> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public long Transferred;
        public int? ErrorStatus;
    }

    // -------------------------------------------------------------------------
    // Connection
    // -------------------------------------------------------------------------

    public Task<ulong> ConnectSyncRootAsync(string localPath, CfCallbackHandler callbackHandler, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        ArgumentNullException.ThrowIfNull(callbackHandler);

        var root = SyncRoots.Normalise(localPath);
        if (SyncRoots.FindRootOf(root) != root)
            throw Fail(HrNotUnderSyncRoot, $"{localPath} is not a registered sync root");
        if (s_connections.Values.Any(c => c.RootPath == root))
            throw Fail(HrAlreadyConnected, $"{localPath} is already connected");

        var key = (ulong)Interlocked.Increment(ref s_nextConnectionKey);
        var watcher = new FileSystemWatcher(root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        var connection = new Connection
        {
            Key = key,
            RootPath = root,
            Handler = callbackHandler,
            Watcher = watcher,
            Events = Channel.CreateUnbounded<FileSystemEventArgs>(new UnboundedChannelOptions { SingleReader = true }),
        };

        foreach (var path in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
        {
            if (Placeholder.IsPlaceholder(path))
                connection.Known[Relative(root, path)] = (Placeholder.GetIdentity(path), Directory.Exists(path));
        }

        watcher.Deleted += (_, e) => connection.Events.Writer.TryWrite(e);
        watcher.Renamed += (_, e) => connection.Events.Writer.TryWrite(e);
        watcher.Changed += (_, e) => connection.Events.Writer.TryWrite(e);
        watcher.Error += (_, e) => _logger.LogWarning(e.GetException(), "CldAPI: watcher error on {PathHash}",
            TelemetryPii.SanitizePath(root));
        connection.Pump = Task.Run(() => PumpAsync(connection));
        watcher.EnableRaisingEvents = true;

        s_connections[key] = connection;
        _logger.LogInformation("CldAPI: connected sync root {PathHash} connectionHandle={ConnectionHandle} ({Count} placeholders)",
            TelemetryPii.SanitizePath(root), key, connection.Known.Count);
        return Task.FromResult(key);
    }

    public async Task DisconnectSyncRootAsync(ulong connectionKey, CancellationToken ct = default)
    {
        if (!s_connections.TryRemove(connectionKey, out var connection)) return;

        connection.Watcher.EnableRaisingEvents = false;
        connection.Watcher.Dispose();
        connection.Events.Writer.TryComplete();
        if (connection.Pump is not null)
            await connection.Pump.ConfigureAwait(false);
        _logger.LogDebug("CldAPI: Disconnected sync root connectionHandle={ConnectionHandle}", connectionKey);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var key in s_connections.Keys.ToArray())
        {
            try
            {
                await DisconnectSyncRootAsync(key).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "CldAPI: Failed to disconnect sync root {ConnectionHandle} during dispose", key);
            }
        }
    }

    // -------------------------------------------------------------------------
    // Placeholders
    // -------------------------------------------------------------------------

    public Task CreatePlaceholdersAsync(string parentPath, IReadOnlyList<PlaceholderCreateInfo> placeholders, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(placeholders);
        if (placeholders.Count == 0)
            return Task.CompletedTask;

        var created = 0;
        foreach (var p in placeholders)
        {
            var fullPath = Path.Combine(parentPath, p.WindowsName);
            try
            {
                // An existing entry of that name fails only its own slot, as on Windows.
                if (Placeholder.Exists(fullPath))
                {
                    _logger.LogDebug("CldAPI: {PathHash} already exists, placeholder not created",
                        TelemetryPii.SanitizePath(fullPath));
                    continue;
                }

                var identity = JsonSerializer.SerializeToUtf8Bytes(new { id = p.ItemId, v = 1 });
                if (p.IsDirectory)
                {
                    Directory.CreateDirectory(fullPath);
                }
                else
                {
                    // A file of the logical size with no content: sparse, no blocks on disk.
                    using (var stream = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write))
                        stream.SetLength(p.Size);
                    Placeholder.SetHydrated(fullPath, p.Size == 0);
                    Placeholder.SetPinState(fullPath, nameof(PlaceholderPinState.Unspecified));
                }
                File.SetLastWriteTimeUtc(fullPath, p.ServerUpdated.UtcDateTime);
                File.SetLastAccessTimeUtc(fullPath, p.ServerUpdated.UtcDateTime);
                Placeholder.MarkInSync(fullPath);
                // Last, so a watcher that sees a placeholder finds it in sync already.
                Placeholder.SetIdentity(fullPath, identity);
                created++;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "CldAPI: placeholder {PathHash} failed", TelemetryPii.SanitizePath(fullPath));
            }
        }

        // Each entry's outcome is only logged and the call still completes normally. Windows
        // instead fills in a result for each entry of the create request, so the caller can see
        // which ones failed.
        if (created < placeholders.Count)
        {
            _logger.LogWarning("CldAPI: CreatePlaceholders created {Created}/{Total} in {PathHash}",
                created, placeholders.Count, TelemetryPii.SanitizePath(parentPath));
        }
        else
        {
            _logger.LogDebug("CldAPI: Created {Count} placeholders in {PathHash}", created, TelemetryPii.SanitizePath(parentPath));
        }

        return Task.CompletedTask;
    }

    public Task DehydratePlaceholderAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        RequirePlaceholderFile(filePath);

        if (!Placeholder.IsHydrated(filePath))
            return Task.CompletedTask;
        if (Placeholder.GetPinState(filePath) == nameof(PlaceholderPinState.Pinned))
            throw Fail(HrPinned, "The file is pinned to this device and cannot be dehydrated");
        if (!Placeholder.IsInSync(filePath) || Placeholder.ChangedSinceSync(filePath))
            throw Fail(HrNotInSync, "The file is not in sync with the cloud and cannot be dehydrated");

        FileStream stream;
        try
        {
            stream = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None);
        }
        catch (IOException ex)
        {
            throw Fail(HrSharingViolation, "The file is in use: " + ex.Message);
        }

        using (stream)
        {
            var size = stream.Length;
            var lastWrite = File.GetLastWriteTimeUtc(filePath);
            // Marked first, so a watcher in any process sees the truncation as a dehydration and
            // not as a write of new content.
            Placeholder.SetHydrated(filePath, false);
            stream.SetLength(0);
            stream.SetLength(size);
            stream.Flush();
            File.SetLastWriteTimeUtc(filePath, lastWrite);
        }
        Placeholder.MarkInSync(filePath);

        _logger.LogInformation("CldAPI: Dehydrated placeholder {PathHash}", TelemetryPii.SanitizePath(filePath));
        return Task.CompletedTask;
    }

    public async Task HydratePlaceholderAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        RequirePlaceholderFile(filePath);

        if (Placeholder.IsHydrated(filePath))
            return;

        var connection = ConnectionOf(filePath)
            ?? throw Fail(HrProviderNotRunning, "The cloud sync provider is not running for " + filePath);

        var size = new FileInfo(filePath).Length;
        var lastWrite = File.GetLastWriteTimeUtc(filePath);
        if (size > 0)
        {
            var requestKey = Interlocked.Increment(ref s_nextRequestKey);
            var pending = new PendingRequest();
            s_requests[requestKey] = pending;
            try
            {
                var info = Info(connection, CfCallbackType.FetchData, filePath, Placeholder.GetIdentity(filePath), requestKey, size);
                var parameters = new CfCallbackParameters(
                    new FetchDataParameters(0, size, 0, 0, 0), null!, null!, null!, null!);
                // The handler answers FETCH_DATA on the callback thread and returns when done.
                await Task.Run(() => Raise(connection, info, parameters), ct).ConfigureAwait(false);

                if (pending.ErrorStatus is { } status)
                    throw Fail(status, $"The cloud provider failed to supply the file (0x{(uint)status:X8})");
                if (pending.Transferred < size)
                    throw Fail(HrInvalidRequest,
                        $"The cloud provider supplied {pending.Transferred} of {size} bytes");
            }
            finally
            {
                s_requests.TryRemove(requestKey, out _);
            }
        }

        File.SetLastWriteTimeUtc(filePath, lastWrite);
        Placeholder.MarkInSync(filePath);
        Placeholder.SetHydrated(filePath, true);
        _logger.LogInformation("CldAPI: Hydrated placeholder {PathHash}", TelemetryPii.SanitizePath(filePath));
    }

    public Task SetPinStateAsync(string filePath, PlaceholderPinState pinState, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!Placeholder.Exists(filePath))
            throw Fail(HrFileNotFound, "File not found: " + filePath);
        if (!Placeholder.IsPlaceholder(filePath))
            throw Fail(HrNotACloudFile, "Not a cloud file: " + filePath);

        Placeholder.SetPinState(filePath, pinState.ToString());
        _logger.LogInformation("CldAPI: SetPinState {PinState} for {PathHash}", pinState, TelemetryPii.SanitizePath(filePath));
        return Task.CompletedTask;
    }

    // -------------------------------------------------------------------------
    // Answers to callbacks
    // -------------------------------------------------------------------------

    public Task AcknowledgePendingAsync(CfCallbackInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (info.CallbackType == CfCallbackType.FetchData)
        {
            throw new InvalidOperationException(
                "AcknowledgePendingAsync must not be called for FetchData. " +
                "Use TransferDataAsync to stream data. FETCH_DATA has no pending-ack protocol — " +
                "the callback thread is blocked until transfer completes.");
        }
        return Task.CompletedTask;
    }

    public Task CompleteRequestAsync(CfCallbackInfo info, int hresult)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (s_requests.TryGetValue(info.RequestKey, out var pending))
            pending.Completion.TrySetResult(hresult);
        else if (info.CallbackType is not (CfCallbackType.FetchPlaceholders or CfCallbackType.NotifyDeleteCompletion
                 or CfCallbackType.NotifyRenameCompletion))
            _logger.LogWarning("CldAPI: CompleteRequest for unknown request {RequestKey} ({Type})", info.RequestKey, info.CallbackType);
        return Task.CompletedTask;
    }

    public Task TransferDataAsync(CfCallbackInfo info, ReadOnlyMemory<byte> data, long offset, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (!s_requests.TryGetValue(info.RequestKey, out var pending))
            throw Fail(HrInvalidRequest, "No fetch is pending for this transfer");

        // Any offset and length are written here. On Windows, a TRANSFER_DATA operation fails
        // unless its offset and length are multiples of 4 KB, except that the length may be
        // shorter where the range ends at the end of the file.
        using (var stream = new FileStream(info.FilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            stream.Seek(offset, SeekOrigin.Begin);
            stream.Write(data.Span);
        }
        Interlocked.Add(ref pending.Transferred, data.Length);
        return Task.CompletedTask;
    }

    public Task TransferDataErrorAsync(CfCallbackInfo info, int ntStatus, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (s_requests.TryGetValue(info.RequestKey, out var pending))
            pending.ErrorStatus = ntStatus;
        _logger.LogDebug("CldAPI: TransferDataError ntStatus=0x{NtStatus:X8} for {PathHash}",
            (uint)ntStatus, TelemetryPii.SanitizePath(info.FilePath));
        return Task.CompletedTask;
    }

    public Task ReportProgressAsync(CfCallbackInfo info, long totalSize, long completedSize, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Progress is only logged in this stub. On Windows, provider progress is passed to the
        // system, which shows it for the file in Explorer.
        _logger.LogTrace("CldAPI: ReportProgress {Completed}/{Total} for {PathHash}",
            completedSize, totalSize, TelemetryPii.SanitizePath(info.FilePath));
        return Task.CompletedTask;
    }

    public Task AckDehydrateAsync(CfCallbackInfo info, int completionStatus, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (s_requests.TryGetValue(info.RequestKey, out var pending))
            pending.Completion.TrySetResult(completionStatus);
        return Task.CompletedTask;
    }

    // -------------------------------------------------------------------------
    // Notifications the filter raises while a root is connected
    // -------------------------------------------------------------------------

    private async Task PumpAsync(Connection connection)
    {
        await foreach (var e in connection.Events.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                switch (e)
                {
                    case RenamedEventArgs renamed:
                        await OnRenamedAsync(connection, renamed.OldFullPath, renamed.FullPath).ConfigureAwait(false);
                        break;
                    case { ChangeType: WatcherChangeTypes.Deleted }:
                        await OnDeletedAsync(connection, e.FullPath).ConfigureAwait(false);
                        break;
                    case { ChangeType: WatcherChangeTypes.Changed }:
                        OnChanged(connection, e.FullPath);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "CldAPI: notification for {PathHash} failed", TelemetryPii.SanitizePath(e.FullPath));
            }
        }
    }

    private async Task OnDeletedAsync(Connection connection, string fullPath)
    {
        var relative = Relative(connection.RootPath, fullPath);
        if (!connection.Known.TryRemove(relative, out var known)) return;

        var requestKey = Interlocked.Increment(ref s_nextRequestKey);
        var parameters = new CfCallbackParameters(
            null!, null!, null!, new NotifyDeleteParameters(known.IsDirectory, false, relative), null!);
        // On Windows, the delete notification comes before the entry is removed, and a failing
        // answer keeps the entry. Here the watcher reports the deletion afterwards, so the answer
        // is awaited but changes nothing.
        await RaiseBlockingAsync(connection, CfCallbackType.NotifyDelete, fullPath, known.Identity, requestKey, parameters)
            .ConfigureAwait(false);
        // The file is gone already; the answer cannot bring it back, so completion always follows.
        Raise(connection, Info(connection, CfCallbackType.NotifyDeleteCompletion, fullPath, known.Identity, requestKey, 0), parameters);
    }

    private async Task OnRenamedAsync(Connection connection, string oldFullPath, string newFullPath)
    {
        var source = Relative(connection.RootPath, oldFullPath);
        if (!connection.Known.TryGetValue(source, out var known)) return;
        var target = Relative(connection.RootPath, newFullPath);

        var requestKey = Interlocked.Increment(ref s_nextRequestKey);
        var parameters = new CfCallbackParameters(
            null!, null!, null!, null!, new NotifyRenameParameters(source, target, known.IsDirectory));
        var status = await RaiseBlockingAsync(connection, CfCallbackType.NotifyRename, oldFullPath, known.Identity, requestKey, parameters)
            .ConfigureAwait(false);

        if (status < 0)
        {
            // Refused: the filter would have failed the rename, so it is undone.
            _logger.LogWarning("CldAPI: rename of {PathHash} refused (0x{Status:X8}), moving it back",
                TelemetryPii.SanitizePath(oldFullPath), (uint)status);
            if (!Placeholder.Exists(oldFullPath))
            {
                if (known.IsDirectory) Directory.Move(newFullPath, oldFullPath);
                else File.Move(newFullPath, oldFullPath);
            }
            return;
        }

        // The placeholder and everything below it now live under the new path.
        foreach (var key in connection.Known.Keys.Where(k => k == source || k.StartsWith(source + "\\", StringComparison.Ordinal)).ToArray())
        {
            if (connection.Known.TryRemove(key, out var entry))
                connection.Known[target + key[source.Length..]] = entry;
        }
        Raise(connection, Info(connection, CfCallbackType.NotifyRenameCompletion, newFullPath, known.Identity, requestKey, 0), parameters);
    }

    private void OnChanged(Connection connection, string fullPath)
    {
        // Only content written into a hydrated placeholder counts; the stand-in's own hydration and
        // dehydration keep the synced stamp or the dehydrated mark in step.
        if (!File.Exists(fullPath) || !Placeholder.IsPlaceholder(fullPath)) return;
        if (!Placeholder.IsHydrated(fullPath) || !Placeholder.ChangedSinceSync(fullPath)) return;

        // Changes of the attributes alone (the in-sync mark below among them) leave the content
        // stamp as it was and are not reported again.
        var relative = Relative(connection.RootPath, fullPath);
        var stamp = Placeholder.Stamp(fullPath);
        if (connection.Reported.TryGetValue(relative, out var reported) && reported == stamp) return;
        connection.Reported[relative] = stamp;

        if (Placeholder.IsInSync(fullPath)) Placeholder.MarkNotInSync(fullPath);
        var parameters = new CfCallbackParameters(
            null!, null!, new NotifyFileCloseParameters(relative, false), null!, null!);
        Raise(connection, Info(connection, CfCallbackType.NotifyFileCloseCompletion, fullPath,
            Placeholder.GetIdentity(fullPath), Interlocked.Increment(ref s_nextRequestKey), new FileInfo(fullPath).Length), parameters);
    }

    /// <summary>Raises a notification that waits for its answer; a missing answer counts as a failure.</summary>
    private async Task<int> RaiseBlockingAsync(
        Connection connection, CfCallbackType type, string fullPath, byte[] identity, long requestKey, CfCallbackParameters parameters)
    {
        var pending = new PendingRequest();
        s_requests[requestKey] = pending;
        try
        {
            Raise(connection, Info(connection, type, fullPath, identity, requestKey, 0), parameters);
            return await pending.Completion.Task.WaitAsync(CallbackTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("CldAPI: {Type} for {PathHash} not answered in time", type, TelemetryPii.SanitizePath(fullPath));
            return HrInvalidRequest;
        }
        finally
        {
            s_requests.TryRemove(requestKey, out _);
        }
    }

    private void Raise(Connection connection, CfCallbackInfo info, CfCallbackParameters parameters)
    {
        try
        {
            connection.Handler(info, parameters);
        }
        catch (Exception ex)
        {
            // As on Windows, a handler's exception never reaches the caller of the file operation.
            _logger.LogDebug(ex, "CldAPI: handler for {Type} threw", info.CallbackType);
        }
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static CfCallbackInfo Info(Connection connection, CfCallbackType type, string fullPath, byte[] identity, long requestKey, long fileSize) =>
        new(connection.Key, type, requestKey, fullPath, identity, Relative(connection.RootPath, fullPath), requestKey, fileSize);

    /// <summary>The path below the root in the filter's form: backslash-separated, no leading separator.</summary>
    private static string Relative(string root, string fullPath) =>
        Path.GetRelativePath(root, fullPath).Replace(Path.DirectorySeparatorChar, '\\');

    /// <summary>Every placeholder under a connected root is known with its current identity, whoever made it.</summary>
    internal static void Remember(string path, byte[] identity)
    {
        if (ConnectionOf(path) is { } connection)
            connection.Known[Relative(connection.RootPath, path)] = (identity, Directory.Exists(path));
    }

    private static Connection? ConnectionOf(string path)
    {
        var root = SyncRoots.FindRootOf(path);
        return root is null ? null : s_connections.Values.FirstOrDefault(c => c.RootPath == root);
    }

    private static void RequirePlaceholderFile(string filePath)
    {
        if (!File.Exists(filePath))
            throw Fail(HrFileNotFound, "File not found: " + filePath);
        if (!Placeholder.IsPlaceholder(filePath))
            throw Fail(HrNotACloudFile, "The file is not a cloud file: " + filePath);
    }

    private static COMException Fail(int hresult, string message) => new(message, hresult);
}
