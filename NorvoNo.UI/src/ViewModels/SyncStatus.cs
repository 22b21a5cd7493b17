/*
 * Sync status values, with separate members for metered and Wi-Fi-only pauses.
 */
namespace NorvoNo.UI.ViewModels;

public enum SyncStatus
{
    Idle,
    Syncing,
    PausedMetered,
    PausedWiFiOnly,
    Offline,
    Error
}
