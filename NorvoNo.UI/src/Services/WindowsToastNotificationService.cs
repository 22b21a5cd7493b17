/*
 * Turns sync events from an event bus into Windows toast notifications, and also offers methods
 * that show one toast directly. StartAsync attaches three handlers to the bus, and each handler
 * reads the current config first and does nothing unless its toast setting is true. Upload
 * successes go through lock-guarded throttle state: any that arrive within thirty seconds of the
 * last success toast are held and later shown as one count-based toast by a one-shot timer.
 * Failure toasts appear once per file name for the life of the instance. Network toasts fire only
 * when sync switches between paused and running, at most once a minute, and toast calls catch and
 * log their own exceptions.
 */
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Events;
using NorvoNo.Core.Network;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorvoNo.UI.Services;

/// <summary>
/// Shows Windows toast notifications for significant sync events.
/// Subscribes to upload/download events and displays throttled toasts.
/// </summary>
public sealed class WindowsToastNotificationService : IToastNotificationService, IHostedService, IDisposable
{
    private readonly ISyncEventBus _eventBus;
    private readonly IConfigService _configService;
    private readonly ILocalStore _localStore;
    private readonly ILogger<WindowsToastNotificationService> _logger;

    /// <summary>
    /// A success event arriving sooner than this after the last success toast is held for
    /// coalescing instead of being shown.
    /// </summary>
    private static readonly TimeSpan SuccessThrottleWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Minimum gap between network toasts; a status change inside this gap is ignored entirely,
    /// including the paused/running bookkeeping.
    /// </summary>
    private static readonly TimeSpan NetworkThrottleWindow = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Guards the success throttle fields below, which are read and written both by bus handlers
    /// and by the timer callback.
    /// </summary>
    private readonly object _throttleLock = new();
    private DateTimeOffset _lastSuccessToast = DateTimeOffset.MinValue;
    /// <summary>
    /// Only the latest file and team names are kept; earlier names in a burst are overwritten and
    /// survive only in the count.
    /// </summary>
    private string _pendingSuccessFileName = string.Empty;
    private string _pendingSuccessTeamName = string.Empty;
    private int _pendingSuccessCount;
    /// <summary>
    /// One-shot timer, replaced on every held event so that its flush lands one window after the
    /// most recent held event.
    /// </summary>
    private Timer? _successCoalesceTimer;

    /// <summary>
    /// File names that already produced a failure toast; the default string comparer makes matching
    /// case-sensitive, and nothing in this class removes entries.
    /// </summary>
    private readonly HashSet<string> _failedFilesSentThisSession = new();
    private readonly object _failedLock = new();

    private DateTimeOffset _lastNetworkToast = DateTimeOffset.MinValue;
    /// <summary>
    /// Remembers the last state announced, so a toast follows only a paused-to-running or
    /// running-to-paused change, not every status event.
    /// </summary>
    private bool _wasNetworkPaused;

    private bool _started;
    private bool _disposed;

    public WindowsToastNotificationService(
        ISyncEventBus eventBus,
        IConfigService configService,
        ILocalStore localStore,
        ILogger<WindowsToastNotificationService> logger)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _localStore = localStore ?? throw new ArgumentNullException(nameof(localStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // _started is never cleared by StopAsync, so calling StartAsync again after a stop returns
        // here without resubscribing.
        if (_started)
            return Task.CompletedTask;

        _started = true;

        // Subscribe to event bus
        _eventBus.UploadCompleted += OnUploadCompleted;
        _eventBus.UploadFailed += OnUploadFailed;
        _eventBus.NetworkStatusChanged += OnNetworkStatusChanged;

        _logger.LogInformation("Toast notification service started");

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Removes the handlers added in StartAsync; a coalesce timer that is already scheduled is
        // left to fire.
        _eventBus.UploadCompleted -= OnUploadCompleted;
        _eventBus.UploadFailed -= OnUploadFailed;
        _eventBus.NetworkStatusChanged -= OnNetworkStatusChanged;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Show toast when a file has been synced successfully.
    /// </summary>
    public void ShowUploadSuccess(string fileName, string teamName)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);

        try
        {
            new ToastContentBuilder()
                .AddText("NorvoNo")
                .AddText($"{fileName} synced to {teamName}")
                .Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show upload-success toast for {FileName}", fileName);
        }
    }

    /// <summary>
    /// Show toast when an upload fails.
    /// </summary>
    public void ShowUploadFailed(string fileName, string reason)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);

        try
        {
            new ToastContentBuilder()
                .AddText("NorvoNo — Upload failed")
                .AddText($"{fileName}: {reason}")
                .AddButton(new ToastButton()
                    .SetContent("Dismiss")
                    .SetDismissActivation())
                .Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show upload-failed toast for {FileName}", fileName);
        }
    }

    /// <summary>
    /// Show toast when sync is paused due to network change.
    /// </summary>
    public void ShowNetworkPaused(NetworkStatus status)
    {
        // Offline and Metered get fixed words; any other status falls back to its enum name in
        // lower case.
        var reason = status switch
        {
            NetworkStatus.Offline => "offline",
            NetworkStatus.Metered => "metered",
            _ => status.ToString().ToLowerInvariant()
        };

        try
        {
            new ToastContentBuilder()
                .AddText("NorvoNo")
                .AddText($"Sync paused — network is {reason}")
                .SetToastDuration(ToastDuration.Short)
                .Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show network-paused toast");
        }
    }

    /// <summary>
    /// Show toast when sync resumes.
    /// </summary>
    public void ShowNetworkResumed()
    {
        try
        {
            new ToastContentBuilder()
                .AddText("NorvoNo")
                .AddText("Sync resumed")
                .SetToastDuration(ToastDuration.Short)
                .Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show network-resumed toast");
        }
    }

    /// <summary>
    /// Show toast for a security-blocking event such as a symlink or path-traversal attempt.
    /// Always shown — no throttle (each blocked attempt is already rare and important).
    /// Uses the same pattern as ShowUploadFailed (AddText + AddButton dismiss).
    /// </summary>
    public void ShowSecurityWarning(string title, string message)
    {
        ArgumentException.ThrowIfNullOrEmpty(title);
        ArgumentException.ThrowIfNullOrEmpty(message);

        try
        {
            // Long duration keeps security toasts on screen longer than the Short network toasts.
            new ToastContentBuilder()
                .AddText(title)
                .AddText(message)
                .SetToastDuration(ToastDuration.Long)
                .AddButton(new ToastButton()
                    .SetContent("Dismiss")
                    .SetDismissActivation())
                .Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show security warning toast");
        }
    }

    private void OnUploadCompleted(object? sender, UploadCompletedEventArgs args)
    {
        // Check config on every call to respect settings changes
        var config = GetConfigSync();
        // A null config, returned when loading fails, is not equal to true, so the toast is
        // skipped rather than shown.
        if (config?.ToastOnUploadSuccess != true)
            return;
        // The team lookup runs before the lock is taken, so a slow store read does not hold up the
        // timer flush or other handlers.
        var teamName = GetTeamNameSync(args.TeamId);

        lock (_throttleLock)
        {
            var now = DateTimeOffset.UtcNow;

            _pendingSuccessCount++;
            _pendingSuccessFileName = args.FileName;
            _pendingSuccessTeamName = teamName;

            // Check if within throttle window
            var elapsed = now - _lastSuccessToast;
            // Example: a toast at t=0 followed by uploads at t=5, 10 and 12 seconds keeps
            // resetting the timer, which fires at t=42 and shows "3 files synced to" with the team
            // of the t=12 upload.
            if (elapsed < SuccessThrottleWindow)
            {
                // Schedule a coalesce flush one throttle window from now
                _successCoalesceTimer?.Dispose();
                // The period of Timeout.Infinite makes the timer fire once; disposing the previous
                // timer first cancels its earlier flush.
                _successCoalesceTimer = new Timer(
                    _ => FlushSuccessToast(),
                    null,
                    (int)SuccessThrottleWindow.TotalMilliseconds,
                    Timeout.Infinite);
                return;
            }

            // Window has elapsed — show immediately
            _lastSuccessToast = now;
            // Values are copied before the count is reset because ShowSuccessToastInternal needs
            // the burst's totals.
            var count = _pendingSuccessCount;
            var pendingFileName = _pendingSuccessFileName;
            var pendingTeamName = _pendingSuccessTeamName;
            _pendingSuccessCount = 0;

            ShowSuccessToastInternal(count, pendingFileName, pendingTeamName);
        }
    }

    private void FlushSuccessToast()
    {
        lock (_throttleLock)
        {
            // The count can be zero when an upload arrived after the window elapsed and was shown
            // at once, leaving an older timer to fire. Example: toast at t=0, upload at t=5
            // schedules t=35, upload at t=31 shows count 2, and the t=35 flush finds nothing.
            if (_pendingSuccessCount == 0) return;

            var count = _pendingSuccessCount;
            var pendingFileName = _pendingSuccessFileName;
            var pendingTeamName = _pendingSuccessTeamName;
            _pendingSuccessCount = 0;
            // Restarts the throttle window from the flush, so uploads within the next thirty
            // seconds are held again.
            _lastSuccessToast = DateTimeOffset.UtcNow;
            _successCoalesceTimer?.Dispose();
            _successCoalesceTimer = null;

            ShowSuccessToastInternal(count, pendingFileName, pendingTeamName);
        }
    }

    private void ShowSuccessToastInternal(int count, string fileName, string team)
    {
        // Example: five uploads in a burst give "5 files synced to" plus the team name of the last
        // upload. A single upload gives that file's name.
        var message = count == 1
            ? $"{fileName} synced to {team}"
            : $"{count} files synced to {team}";

        try
        {
            new ToastContentBuilder()
                .AddText("NorvoNo")
                .AddText(message)
                .Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show success toast");
        }
    }

    private void OnUploadFailed(object? sender, UploadFailedEventArgs args)
    {
        var config = GetConfigSync();
        if (config?.ToastOnUploadFailed != true)
            return;

        // Deduplicate: only show one toast per file per session
        lock (_failedLock)
        {
            // HashSet.Add returns false when the name is already present; testing and adding in
            // one step under the lock means two concurrent failures of the same file give one
            // toast.
            var alreadySent = !_failedFilesSentThisSession.Add(args.FileName);
            if (alreadySent)
                return;
        }

        // The toast is shown after the lock is released so that the UI call does not block other
        // failure events.
        ShowUploadFailed(args.FileName, args.ErrorMessage);
    }

    private void OnNetworkStatusChanged(object? sender, NetworkStatusChangedEventArgs args)
    {
        var config = GetConfigSync();
        if (config?.ToastOnNetworkPause != true)
            return;

        var now = DateTimeOffset.UtcNow;
        // The throttle is checked before the state is worked out. Example: a paused toast at t=0
        // and a recovery at t=20s is dropped, so _wasNetworkPaused stays true and the next running
        // event after t=60s produces the resumed toast.
        if (now - _lastNetworkToast < NetworkThrottleWindow)
            return;

        // The Wi-Fi-only rule applies whatever Current is, so any status counts as paused when
        // SyncOnWiFiOnly is set and IsWiFi is false.
        var shouldBePaused = args.Current is NetworkStatus.Offline
                          || (args.Current is NetworkStatus.Metered && !config.SyncOnMeteredConnection)
                          || (config.SyncOnWiFiOnly && !args.IsWiFi);

        if (shouldBePaused && !_wasNetworkPaused)
        {
            _wasNetworkPaused = true;
            _lastNetworkToast = now;
            ShowNetworkPaused(args.Current);
        }
        else if (!shouldBePaused && _wasNetworkPaused)
        {
            _wasNetworkPaused = false;
            _lastNetworkToast = now;
            ShowNetworkResumed();
        }
    }

    private NorvoNoConfig? GetConfigSync()
    {
        try
        {
            // Blocks the event thread until the config task completes; any exception becomes null,
            // which every handler treats as toasts disabled.
            return _configService.GetConfigAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load config for toast check");
            return null;
        }
    }

    private string GetTeamNameSync(string teamId)
    {
        try
        {
            // The readable name is the one stored with the team's sync root; the id stands in when
            // the root is not found or the store cannot be read.
            var roots = _localStore.GetSyncRootsAsync().GetAwaiter().GetResult();
            return roots.FirstOrDefault(r => r.TeamId == teamId)?.TeamName ?? teamId;
        }
        catch (Exception)
        {
            return teamId;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // A burst still waiting for its flush is dropped rather than shown; bus handlers are
        // detached only by StopAsync.
        _successCoalesceTimer?.Dispose();
        _successCoalesceTimer = null;
    }
}
