/*
 * Async wrapper contract for the Windows Cloud Files API. Connecting a sync root with a callback
 * handler yields a ulong connection key, which is later passed back to disconnect it. Other
 * path-based methods create, hydrate, dehydrate and pin placeholders. Methods taking
 * CfCallbackInfo answer one specific callback, by acknowledging it, completing it, transferring
 * data or reporting progress.
 */
namespace NorvoNo.Core.Sync;

public interface ICldApiClient
{
    Task<ulong> ConnectSyncRootAsync(string localPath, CfCallbackHandler callbackHandler, CancellationToken ct = default);
    Task DisconnectSyncRootAsync(ulong connectionKey, CancellationToken ct = default);
    Task CreatePlaceholdersAsync(string parentPath, IReadOnlyList<PlaceholderCreateInfo> placeholders, CancellationToken ct = default);
    Task DehydratePlaceholderAsync(string filePath, CancellationToken ct = default);
    Task HydratePlaceholderAsync(string filePath, CancellationToken ct = default);
    Task AcknowledgePendingAsync(CfCallbackInfo info);
    Task CompleteRequestAsync(CfCallbackInfo info, int hresult);
    Task TransferDataAsync(CfCallbackInfo info, ReadOnlyMemory<byte> data, long offset, CancellationToken ct = default);
    /// <summary>
    /// This takes an NTSTATUS code, unlike the HRESULT that CompleteRequestAsync takes, so the two
    /// codes are not interchangeable.
    /// </summary>
    Task TransferDataErrorAsync(CfCallbackInfo info, int ntStatus, CancellationToken ct = default);
    Task ReportProgressAsync(CfCallbackInfo info, long totalSize, long completedSize, CancellationToken ct = default);
    Task AckDehydrateAsync(CfCallbackInfo info, int completionStatus, CancellationToken ct = default);
    Task SetPinStateAsync(string filePath, PlaceholderPinState pinState, CancellationToken ct = default);
}

/// <summary>
/// Unspecified is a third option beside explicit Pinned and Unpinned.
/// </summary>
public enum PlaceholderPinState { Unspecified, Pinned, Unpinned }
