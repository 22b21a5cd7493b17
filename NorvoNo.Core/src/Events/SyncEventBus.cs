/*
 * Relays upload, queue-depth, network and sync-state notifications from producers to any number of
 * subscribers through seven typed events. Most publish methods pass their argument object to the
 * matching event unchanged; queue depth and sync state get their argument objects built here from
 * plain values. Handlers run synchronously on the publisher's thread, so a slow or throwing
 * handler delays or aborts the publish call.
 */
using NorvoNo.Core.Network;

namespace NorvoNo.Core.Events;

/// <summary>
/// Default implementation of <see cref="ISyncEventBus"/>.
/// Writers (SignalREventClient, UploadManager handlers) call the Publish* methods;
/// subscribers attach to events — no locking because CLR event operations are thread-safe.
/// </summary>
public sealed class SyncEventBus : ISyncEventBus
{
    // ── Events ────────────────────────────────────────────────────────────────

    public event EventHandler<UploadStartedEventArgs>? UploadStarted;
    public event EventHandler<UploadProgressEventArgs>? UploadProgress;
    public event EventHandler<UploadCompletedEventArgs>? UploadCompleted;
    public event EventHandler<UploadFailedEventArgs>? UploadFailed;
    public event EventHandler<QueueDepthChangedEventArgs>? QueueDepthChanged;
    public event EventHandler<NetworkStatusChangedEventArgs>? NetworkStatusChanged;
    public event EventHandler<SyncStateChangedEventArgs>? SyncStateChanged;

    // ── Publishers ────────────────────────────────────────────────────────────

    public void PublishUploadStarted(UploadStartedEventArgs args)
    {
        // Null arguments are rejected before any handler runs, so subscribers can rely on a
        // non-null args object.
        ArgumentNullException.ThrowIfNull(args);
        UploadStarted?.Invoke(this, args);
    }

    public void PublishUploadProgress(UploadProgressEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        UploadProgress?.Invoke(this, args);
    }

    public void PublishUploadCompleted(UploadCompletedEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        UploadCompleted?.Invoke(this, args);
    }

    public void PublishUploadFailed(UploadFailedEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        UploadFailed?.Invoke(this, args);
    }

    public void PublishQueueDepthChanged(int depth)
    {
        // The depth is wrapped as given, with no range check.
        QueueDepthChanged?.Invoke(this, new QueueDepthChangedEventArgs(depth));
    }

    public void PublishNetworkStatusChanged(NetworkStatusChangedEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        NetworkStatusChanged?.Invoke(this, args);
    }

    /// <summary>
    /// The parameters arrive as current then previous, but the args constructor takes previous
    /// first, so they are swapped here; matching the constructor's order instead would invert every
    /// reported transition.
    /// </summary>
    public void PublishSyncStateChanged(SyncState current, SyncState previous)
        => SyncStateChanged?.Invoke(this, new SyncStateChangedEventArgs(previous, current));
}
