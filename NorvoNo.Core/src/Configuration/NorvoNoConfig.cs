namespace NorvoNo.Core.Configuration;

/// <summary>
/// Represents the global SDK configuration payload.
/// </summary>
/// <param name="ClientInstanceId">The uniquely generated Client Instance ID.</param>
/// <param name="ApiBaseUrl">The SaaS API base URL.</param>
/// <param name="NatsUrl">The NATS.io synchronization server URL.</param>
/// <param name="SyncRootBasePath">The local directory path to mount as the Cloud Files Sync Root.</param>
/// <param name="ProviderId">The stable Cloud Files provider GUID.</param>
/// <param name="TelemetryEnabled">Whether anonymous telemetry is enabled.</param>
/// <param name="SyncOnMeteredConnection">Whether synchronization should continue on metered (mobile hotspot) connections.</param>
/// <param name="SyncOnWiFiOnly">Whether synchronization should be paused unless connected to a Wi-Fi interface.</param>
/// <param name="MaxConcurrentUploads">Max concurrent contextual uploads (permits).</param>
/// <param name="SyncManuallyPaused">Whether synchronization was paused manually by the user.</param>
/// <param name="ToastOnUploadSuccess">Show success toast notifications on file uploads.</param>
/// <param name="ToastOnUploadFailed">Show error toast notifications on upload failure.</param>
/// <param name="ToastOnNetworkPause">Show toast notifications when sync pauses due to metered or Wi-Fi constraints.</param>
/// <param name="HasWarnedAboutCredentialFallback">Flag indicating whether the user was warned about insecure file fallback.</param>
public sealed record NorvoNoConfig(
    string ClientInstanceId,
    string ApiBaseUrl,
    string NatsUrl,
    string SyncRootBasePath,
    Guid ProviderId,
    bool TelemetryEnabled,
    bool SyncOnMeteredConnection = false,
    bool SyncOnWiFiOnly = false,
    int MaxConcurrentUploads = 3,
    bool SyncManuallyPaused = false,
    bool ToastOnUploadSuccess = false,
    bool ToastOnUploadFailed = true,
    bool ToastOnNetworkPause = true,
    bool HasWarnedAboutCredentialFallback = false)
{
    /// <summary>
    /// Default stable GUID for the Cloud Files sync provider.
    /// </summary>
    public static readonly Guid DefaultProviderId = new("B1A2F3E4-D5C6-7890-ABCD-EF1234567890");

    /// <summary>
    /// Creates a new configuration with default deployment endpoints and a fresh Client ID.
    /// </summary>
    /// <returns>A default <see cref="NorvoNoConfig"/> configuration payload.</returns>
    public static NorvoNoConfig CreateDefault()
    {
        // Format "N" gives 32 hex digits with no hyphens or braces. Every call makes a new ID, so
        // two calls never share a ClientInstanceId, while ProviderId stays the same fixed GUID on
        // every install.
        var freshId = Guid.NewGuid().ToString("N");
        // Every argument is passed by name, so changing a parameter default in the record header
        // does not change what this method returns; keep both in step by hand. If the user profile
        // folder cannot be resolved, GetFolderPath returns an empty string and Path.Combine then
        // yields a relative path under the working directory. Telemetry starts off, uploads run
        // three at a time, and only failure and network-pause toasts are on.
        return new NorvoNoConfig(
            ClientInstanceId: freshId,
            ApiBaseUrl: "https://prd.filesync.example",
            NatsUrl: "wss://nats.filesync.example",
            SyncRootBasePath: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Evmeto"),
            ProviderId: DefaultProviderId,
            TelemetryEnabled: false,
            SyncOnMeteredConnection: false,
            SyncOnWiFiOnly: false,
            MaxConcurrentUploads: 3,
            SyncManuallyPaused: false,
            ToastOnUploadSuccess: false,
            ToastOnUploadFailed: true,
            ToastOnNetworkPause: true,
            HasWarnedAboutCredentialFallback: false);
    }
}
