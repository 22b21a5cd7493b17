namespace NorvoNo.Core.Events;

/// <summary>
/// Event args for SyncState transitions.
/// </summary>
public sealed class SyncStateChangedEventArgs : EventArgs
{
    /// <summary>Previous state before the transition.</summary>
    public SyncState Previous { get; }

    /// <summary>New state after the transition.</summary>
    public SyncState Current { get; }

    /// <summary>
    /// Previous comes first here, which is the reverse of the publisher's parameter order.
    /// </summary>
    public SyncStateChangedEventArgs(SyncState previous, SyncState current)
    {
        Previous = previous;
        Current = current;
    }
}
