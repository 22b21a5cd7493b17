using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Network;
using NorvoNo.UI.Services;
using Microsoft.Extensions.Logging;

namespace NorvoNo.UI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Dependencies are injected once and never reassigned; the constructor rejects null for every
    /// one except the dispatcher.
    /// </summary>
    private readonly IConfigService             _configService;
    private readonly IConfigChangeNotifier      _configChangeNotifier;
    private readonly INetworkMonitor            _networkMonitor;
    private readonly IAutoStartService          _autoStartService;
    private readonly INavigationService         _navigationService;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly Action<Action>             _dispatch;

    // ── Bindable properties ────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _syncOnMeteredConnection;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _syncOnWiFiOnly;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private int _maxConcurrentUploads = 3;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _toastOnUploadSuccess;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _toastOnUploadFailed = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _toastOnNetworkPause = true;

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _startWithWindowsControlledByPolicy;

    [ObservableProperty]
    private string _currentNetworkStatus = "Unknown";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    [ObservableProperty]
    private string _saveError = string.Empty;

    [ObservableProperty]
    private string _autoStartError = string.Empty;

    // ── Guard against recursion in AutoStart property changed ──────────────
    private bool _applyingAutoStart;
    // Set while the code, not the user, changes StartWithWindows, so that change is not applied.
    private bool _settingStartWithWindows;
    // A toggle made while an apply was running; applied once that apply has ended.
    private bool _autoStartTogglePending;
    // Set when loading fails, so a save cannot overwrite the stored settings with the defaults.
    private bool _loadFailed;

    // ── Constructor ────────────────────────────────────────────────────────
    public SettingsViewModel(
        IConfigService configService,
        IConfigChangeNotifier configChangeNotifier,
        INetworkMonitor networkMonitor,
        IAutoStartService autoStartService,
        INavigationService navigationService,
        ILogger<SettingsViewModel> logger,
        Action<Action>? dispatch = null)
    {
        _configService        = configService ?? throw new ArgumentNullException(nameof(configService));
        _configChangeNotifier = configChangeNotifier ?? throw new ArgumentNullException(nameof(configChangeNotifier));
        _networkMonitor       = networkMonitor ?? throw new ArgumentNullException(nameof(networkMonitor));
        _autoStartService     = autoStartService ?? throw new ArgumentNullException(nameof(autoStartService));
        _navigationService    = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _logger               = logger ?? throw new ArgumentNullException(nameof(logger));
        // Without an injected dispatcher, work is queued to the WPF UI thread without waiting, so
        // callers return before the bound properties change. Tests can pass an action that runs
        // inline.
        _dispatch             = dispatch ?? (action => System.Windows.Application.Current.Dispatcher.InvokeAsync(action));

        // Subscribed here and removed in Dispose; a view model that is never disposed stays
        // reachable from the monitor and keeps receiving status events.
        _networkMonitor.NetworkStatusChanged += OnNetworkStatusChanged;
        // Seeds the display from the monitor's current state so the label is correct before any
        // change event arrives.
        UpdateNetworkStatusDisplay(_networkMonitor.CurrentStatus, _networkMonitor.IsWiFi);
    }

    // ── Load current config ────────────────────────────────────────────────
    public async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // Both reads finish before anything is marshalled, so the bound properties change
            // together in one dispatched step.
            var config = await _configService.GetConfigAsync(ct).ConfigureAwait(false);
            var autoStartState = await _autoStartService.GetStateAsync(ct).ConfigureAwait(false);

            _dispatch(() =>
            {
                SyncOnMeteredConnection  = config.SyncOnMeteredConnection;
                SyncOnWiFiOnly           = config.SyncOnWiFiOnly;
                // Stored values outside 1..10 are pulled into range, for example 0 shows as 1 and
                // 25 shows as 10.
                MaxConcurrentUploads     = Math.Clamp(config.MaxConcurrentUploads, 1, 10);
                ToastOnUploadSuccess     = config.ToastOnUploadSuccess;
                ToastOnUploadFailed      = config.ToastOnUploadFailed;
                ToastOnNetworkPause      = config.ToastOnNetworkPause;
                SaveError                = string.Empty;

                // The loaded value only shows the current state, so it is not applied again.
                _settingStartWithWindows = true;
                StartWithWindows         = autoStartState is AutoStartState.Enabled or AutoStartState.EnabledByPolicy;
                _settingStartWithWindows = false;
                StartWithWindowsControlledByPolicy = autoStartState is AutoStartState.EnabledByPolicy or AutoStartState.DisabledByPolicy;
                AutoStartError           = string.Empty;
            });
        }
        catch (Exception ex)
        {
            // A failed load leaves the field defaults in place, so the error is shown and saving
            // is blocked.
            _logger.LogError(ex, "Failed to load settings");
            _dispatch(() =>
            {
                _loadFailed = true;
                SaveError   = "Could not load settings. Check log for details.";
                SaveCommand.NotifyCanExecuteChanged();
            });
        }
    }

    // ── Auto-start: apply state change on property change ──────────────────
    // Runs the actual auto-start operation when the user toggles the toggle.
    private async Task ApplyAutoStartAsync(bool enable)
    {
        // A toggle made while a change is still being applied is applied once that change ends.
        if (_applyingAutoStart)
        {
            _autoStartTogglePending = true;
            return;
        }

        // The flag is set and cleared on the UI thread, so it only blocks re-entry that arrives
        // while an apply is still running.
        _applyingAutoStart = true;
        AutoStartError = string.Empty;

        try
        {
            AutoStartState resultState;
            if (enable)
            {
                // The enable call returns the resulting state directly, while disable is confirmed
                // by reading the state again afterwards.
                resultState = await _autoStartService.EnableAsync().ConfigureAwait(false);
            }
            else
            {
                await _autoStartService.DisableAsync().ConfigureAwait(false);
                // Verify the disable was executed, not just accepted by API
                resultState = await _autoStartService.GetStateAsync().ConfigureAwait(false);
            }

            _dispatch(() =>
            {
                // Policy-enabled counts as on, so a request to disable while policy enforces
                // startup ends in a revert.
                var isActivated = resultState is AutoStartState.Enabled or AutoStartState.EnabledByPolicy;
                if (isActivated != enable)
                {
                    // Operation failed or was blocked by policy — revert toggle without applying it
                    _settingStartWithWindows = true;
                    StartWithWindows = isActivated;
                    _settingStartWithWindows = false;
                    AutoStartError = resultState is AutoStartState.EnabledByPolicy or AutoStartState.DisabledByPolicy
                        ? "Cannot change startup setting: controlled by system policy."
                        : "Cannot modify startup entry. Check system permissions.";
                    _logger.LogWarning("Auto-start toggle reverted: requested={Requested}, actual={Actual}",
                        enable, resultState);
                }
                else
                {
                    _logger.LogInformation("Auto-start toggled: {State}", resultState);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply auto-start change");
            _dispatch(() =>
            {
                // Revert toggle silently instead of showing dialog (Windows startup is not critical)
                _settingStartWithWindows = true;
                StartWithWindows = !enable;
                _settingStartWithWindows = false;
                AutoStartError = "Cannot modify startup entry. Check system permissions.";
            });
        }
        finally
        {
            // Cleared on the UI thread after the result above has been shown; a toggle made
            // meanwhile is then applied with the value the toggle now shows.
            _dispatch(() =>
            {
                _applyingAutoStart = false;
                if (_autoStartTogglePending)
                {
                    _autoStartTogglePending = false;
                    _ = ApplyAutoStartAsync(StartWithWindows);
                }
            });
        }
    }

    // ── Commands ──────────────────────────────────────────────────────────
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken ct = default)
    {
        IsSaving  = true;
        SaveError = string.Empty;
        try
        {
            // The stored config is read again and only the fields from this screen are replaced,
            // so other settings are kept as they were.
            var config = await _configService.GetConfigAsync(ct);
            var updated = config with
            {
                SyncOnMeteredConnection = SyncOnMeteredConnection,
                SyncOnWiFiOnly          = SyncOnWiFiOnly,
                MaxConcurrentUploads    = Math.Clamp(MaxConcurrentUploads, 1, 10),
                ToastOnUploadSuccess    = ToastOnUploadSuccess,
                ToastOnUploadFailed     = ToastOnUploadFailed,
                ToastOnNetworkPause     = ToastOnNetworkPause
            };

            await _configService.SaveConfigAsync(updated, ct);
            // Listeners are told only after the save succeeds; when the save throws, no
            // notification is sent.
            _configChangeNotifier.NotifyChanged(updated);

            _logger.LogInformation(
                "Settings saved: SyncOnMetered={Metered}, WiFiOnly={WiFi}, MaxConcurrent={Max}",
                updated.SyncOnMeteredConnection, updated.SyncOnWiFiOnly, updated.MaxConcurrentUploads);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings");
            // The awaits above resume on the caller's (UI) thread, so this and IsSaving are set
            // there.
            SaveError = "Could not save settings. Check log for details.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// The IsSaving attribute refreshes this check, so the command is disabled while a save is
    /// running, and after a failed load.
    /// </summary>
    private bool CanSave() => !IsSaving && !_loadFailed;

    [RelayCommand]
    private void Cancel() => _navigationService.CloseSettingsWindow();

    // ── Network monitoring ────────────────────────────────────────────────
    private void OnNetworkStatusChanged(object? sender, NetworkStatusChangedEventArgs args)
    {
        _dispatch(() => UpdateNetworkStatusDisplay(args.Current, args.IsWiFi));
    }

    private void UpdateNetworkStatusDisplay(NetworkStatus status, bool isWiFi)
    {
        // Metered is tested before Unrestricted, so a metered Wi-Fi link shows "Metered Wi-Fi" and
        // never "Wi-Fi".
        CurrentNetworkStatus = status switch
        {
            NetworkStatus.Offline     => "Offline",
            NetworkStatus.Metered     => isWiFi ? "Metered Wi-Fi" : "Metered",
            NetworkStatus.Unrestricted => isWiFi ? "Wi-Fi" : "Ethernet",
            _                         => "Unknown"
        };
    }

    // ── IDisposable ───────────────────────────────────────────────────────
    public void Dispose()
    {
        _networkMonitor.NetworkStatusChanged -= OnNetworkStatusChanged;
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        // Fire-and-forget: ApplyAutoStartAsync catches exceptions thrown after its first await and
        // reports them through the logger and AutoStartError. A value set by the code is not applied.
        if (!_settingStartWithWindows)
            _ = ApplyAutoStartAsync(value);
    }
}
