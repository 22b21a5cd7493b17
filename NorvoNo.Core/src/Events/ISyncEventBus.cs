/*
 * Event hub for sync activity, where each Publish method pairs with the event of the matching
 * name. Producers and listeners then depend only on this bus, not on each other. Queue depth and
 * sync-state changes are published from raw values instead of event-args objects.
 */
using NorvoNo.Core.Network;

namespace NorvoNo.Core.Events;

public interface ISyncEventBus
{
    event EventHandler<UploadStartedEventArgs> UploadStarted;
    event EventHandler<UploadProgressEventArgs> UploadProgress;
    event EventHandler<UploadCompletedEventArgs> UploadCompleted;
    event EventHandler<UploadFailedEventArgs> UploadFailed;
    event EventHandler<QueueDepthChangedEventArgs> QueueDepthChanged;
    event EventHandler<NetworkStatusChangedEventArgs> NetworkStatusChanged;
    event EventHandler<SyncStateChangedEventArgs> SyncStateChanged;
    void PublishUploadStarted(UploadStartedEventArgs args);
    void PublishUploadProgress(UploadProgressEventArgs args);
    void PublishUploadCompleted(UploadCompletedEventArgs args);
    void PublishUploadFailed(UploadFailedEventArgs args);
    void PublishQueueDepthChanged(int depth);
    void PublishNetworkStatusChanged(NetworkStatusChangedEventArgs args);
    /// <summary>
    /// The new state comes first and the previous one second, so callers must not swap them.
    /// </summary>
    void PublishSyncStateChanged(SyncState current, SyncState previous);
}

/// <summary>
/// NetworkPaused is separate from ManuallyPaused, so a user's pause can be told apart from a
/// network one.
/// </summary>
public enum SyncState { Idle, Syncing, ManuallyPaused, NetworkPaused }
