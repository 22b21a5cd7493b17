/*
 * Maps each sync status to its display label and to the key of the brush resource that colors it,
 * using switches that fall back for unlisted values.
 */
namespace NorvoNo.UI.ViewModels;

/// <summary>
/// Extension methods for <see cref="SyncStatus"/> that produce UI display strings and brush resource key references.
/// </summary>
public static class SyncStatusExtensions
{
    /// <summary>
    /// Any value not listed, such as an integer cast to SyncStatus, shows as "Unknown".
    /// </summary>
    public static string ToLabel(this SyncStatus status) => status switch
    {
        SyncStatus.Idle         => "Idle",
        SyncStatus.Syncing      => "Syncing",
        SyncStatus.PausedMetered => "Paused — metered connection",
        SyncStatus.PausedWiFiOnly => "Paused — no Wi-Fi",
        SyncStatus.Offline      => "Offline",
        SyncStatus.Error        => "Error",
        _                       => "Unknown"
    };

    /// <summary>
    /// Idle and both paused states get the same neutral key as the fallback, so only Syncing, Error
    /// and Offline get their own color.
    /// </summary>
    public static string ToBrushKey(this SyncStatus status) => status switch
    {
        SyncStatus.Syncing      => "SystemAccentColorBrush",
        SyncStatus.Error        => "SystemFillColorCriticalBrush",
        SyncStatus.Offline      => "SystemFillColorCautionBrush",
        SyncStatus.PausedMetered  => "SystemFillColorNeutralBrush",
        SyncStatus.PausedWiFiOnly => "SystemFillColorNeutralBrush",
        _                       => "SystemFillColorNeutralBrush"
    };
}
