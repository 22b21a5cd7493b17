using System.Collections.Concurrent;
using NorvoNo.Core.Sync;

namespace NorvoNo.Core.Testing;

/// <summary>
/// In-memory implementation of ICldApiClient for unit tests.
/// Simulates CldAPI behavior without requiring Windows or a real sync root.
///
/// Features:
/// - Stores placeholders created
/// - Tracks requests completed with status
/// - Simulates callback triggers
/// - Records errors received
/// </summary>
public sealed class InMemoryCldApiClient : ICldApiClient
{
    // ===== Emulation state =====

    private ulong _nextConnectionKey = 1;
    /// <summary>
    /// Keys are never reused: Reset clears this map but leaves _nextConnectionKey alone, so keys
    /// keep counting up after a reset.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, CfCallbackHandler> _connections = new();

    /// <summary>All placeholders created via CreatePlaceholders.</summary>
    public List<(string ParentPath, IReadOnlyList<PlaceholderCreateInfo> Items)> CreatedPlaceholders { get; } = [];

    /// <summary>All requests completed via CompleteRequestAsync.</summary>
    public List<(CfCallbackInfo Info, int Hresult)> CompletedRequests { get; } = [];

    /// <summary>All data packets transferred via Transfer.</summary>
    public List<(CfCallbackInfo Info, long Offset, int Length)> TransferredData { get; } = [];

    /// <summary>All progress reports.</summary>
    public List<(CfCallbackInfo Info, long TotalSize, long CompletedSize)> ProgressReports { get; } = [];

    /// <summary>Connection keys that were requested connect.</summary>
    public List<ulong> ConnectedKeys { get; } = [];

    /// <summary>Connection keys that were disconnected.</summary>
    public List<ulong> DisconnectedKeys { get; } = [];

    /// <summary>Paths of file placeholders created via CreatePlaceholdersAsync.</summary>
    public List<string> RestoreUnspecifiedRequests { get; } = [];

    /// <summary>Paths requested with DehydratePlaceholder.</summary>
    public List<string> DehydratedPaths { get; } = [];

    /// <summary>Paths requested with HydratePlaceholder.</summary>
    public List<string> HydratedPaths { get; } = [];

    /// <summary>Dehydrations acknowledged via AckDehydrate (with completion status).</summary>
    public List<(CfCallbackInfo Info, int CompletionStatus)> AckDehydratedRequests { get; } = [];

    /// <summary>Pin states applied via SetPinState.</summary>
    public List<(string FilePath, PlaceholderPinState PinState)> PinStateRequests { get; } = [];

    /// <summary>Error reports sent via <see cref="TransferDataErrorAsync"/>, with their NTSTATUS.</summary>
    public List<(CfCallbackInfo Info, int NtStatus)> TransferDataErrors { get; } = [];

    // ===== ICldApiClient Implementation =====

    /// <inheritdoc />
    public Task<ulong> ConnectSyncRootAsync(
        string localPath,
        CfCallbackHandler callbackHandler,
        CancellationToken ct = default)
    {
        // Keys start at 1 and go up by one per connect: the first connect gets 1, the second gets
        // 2. The increment is not atomic, so concurrent connects may collide.
        var key = _nextConnectionKey++;
        // The handler is stored so SimulateCallback can dispatch to it later.
        _connections[key] = callbackHandler;
        ConnectedKeys.Add(key);
        return Task.FromResult(key);
    }

    /// <inheritdoc />
    public Task DisconnectSyncRootAsync(ulong connectionKey, CancellationToken ct = default)
    {
        // Disconnecting an unknown key is still recorded in DisconnectedKeys.
        _connections.TryRemove(connectionKey, out _);
        DisconnectedKeys.Add(connectionKey);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task CreatePlaceholdersAsync(
        string parentPath,
        IReadOnlyList<PlaceholderCreateInfo> placeholders,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(placeholders);
        // The caller's list is stored by reference, so later changes to it show up in the record.
        CreatedPlaceholders.Add((parentPath, placeholders));

        foreach (var ph in placeholders)
        {
            // Directories are kept only in CreatedPlaceholders; only files are listed in
            // RestoreUnspecifiedRequests.
            if (!ph.IsDirectory)
            {
                // Track file placeholders
                RestoreUnspecifiedRequests.Add(Path.Combine(parentPath, ph.WindowsName));
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DehydratePlaceholderAsync(string filePath, CancellationToken ct = default)
    {
        DehydratedPaths.Add(filePath);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task HydratePlaceholderAsync(string filePath, CancellationToken ct = default)
    {
        HydratedPaths.Add(filePath);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task AcknowledgePendingAsync(CfCallbackInfo info)
    {
        // No-op in test - real client would unblock Windows IO here
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task CompleteRequestAsync(CfCallbackInfo info, int hresult)
    {
        CompletedRequests.Add((info, hresult));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task AckDehydrateAsync(CfCallbackInfo info, int completionStatus, CancellationToken ct = default)
    {
        AckDehydratedRequests.Add((info, completionStatus));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SetPinStateAsync(string filePath, PlaceholderPinState pinState, CancellationToken ct = default)
    {
        PinStateRequests.Add((filePath, pinState));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task TransferDataAsync(
        CfCallbackInfo info,
        ReadOnlyMemory<byte> data,
        long offset,
        CancellationToken ct = default)
    {
        // Only the byte count is kept, not the payload.
        TransferredData.Add((info, offset, data.Length));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task TransferDataErrorAsync(CfCallbackInfo info, int ntStatus, CancellationToken ct = default)
    {
        TransferDataErrors.Add((info, ntStatus));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ReportProgressAsync(
        CfCallbackInfo info,
        long totalSize,
        long completedSize,
        CancellationToken ct = default)
    {
        ProgressReports.Add((info, totalSize, completedSize));
        return Task.CompletedTask;
    }

    // ===== Test Simulation Helpers =====

    /// <summary>
    /// Simulates a CldAPI callback arriving from the Windows kernel.
    /// Calls the registered callback handler for the given connection.
    /// </summary>
    /// <param name="connectionKey">Key returned by ConnectSyncRootAsync</param>
    /// <param name="info">Simulated callback info</param>
    /// <param name="parameters">Simulated callback parameters</param>
    public void SimulateCallback(ulong connectionKey, CfCallbackInfo info, CfCallbackParameters parameters)
    {
        // Callbacks for unknown or disconnected keys are dropped silently; the handler is invoked
        // on the caller's thread.
        if (_connections.TryGetValue(connectionKey, out var handler))
        {
            handler(info, parameters);
        }
    }

    /// <summary>
    /// Total number of placeholders across all parent paths.
    /// </summary>
    public int TotalPlaceholdersCreated => CreatedPlaceholders.Sum(c => c.Items.Count);

    /// <summary>
    /// Returns true if the specified connection key is still active.
    /// </summary>
    public bool IsConnected(ulong connectionKey) => _connections.ContainsKey(connectionKey);

    /// <summary>
    /// Returns the first registered connection key or null if none.
    /// </summary>
    public ulong? FirstConnectionKey => ConnectedKeys.Count > 0 ? ConnectedKeys[0] : null;

    /// <summary>
    /// Resets all recorded state (useful between tests).
    /// </summary>
    public void Reset()
    {
        // _nextConnectionKey is not reset, so keys issued after Reset go on from the last value.
        _connections.Clear();
        CreatedPlaceholders.Clear();
        RestoreUnspecifiedRequests.Clear();
        CompletedRequests.Clear();
        AckDehydratedRequests.Clear();
        PinStateRequests.Clear();
        TransferredData.Clear();
        TransferDataErrors.Clear();
        ProgressReports.Clear();
        ConnectedKeys.Clear();
        DisconnectedKeys.Clear();
        DehydratedPaths.Clear();
        HydratedPaths.Clear();
    }
}
