namespace NorvoNo.Core.Sync;

/// <summary>
/// Options for reliable delta-based sync.
/// </summary>
public sealed class ReliableSyncOptions
{
    /// <summary>
    /// Interval between delta polls.
    /// </summary>
    public TimeSpan DeltaPollInterval { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Maximum pages to fetch per delta cycle.
    /// </summary>
    public int MaxPagesPerPoll { get; set; } = 50;
}
