namespace NorvoNo.Core.Events;

/// <summary>
/// Event args for changes to the upload queue depth.
/// </summary>
public sealed class QueueDepthChangedEventArgs : EventArgs
{
    /// <summary>Current number of pending + in-progress jobs.</summary>
    public int Depth { get; }

    /// <summary>
    /// Depth is not validated, so a negative count reaches subscribers unchanged.
    /// </summary>
    public QueueDepthChangedEventArgs(int depth)
    {
        Depth = depth;
    }
}
