using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NorvoNo.Core.Abstractions;
using Windows.ApplicationModel;

namespace NorvoNo.Interop;

/// <summary>
/// Windows implementation of <see cref="IAutoStartService"/>.
/// Detects whether the process is running packaged (MSIX) or unpackaged
/// and uses the appropriate mechanism: StartupTask for MSIX, HKCU Run key for dev/prod EXE.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class WindowsAutoStartService : IAutoStartService
{
    private const string StartupTaskId = "NorvoNoAutoStart";
    private const string RegistryRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RegistryValueName = "NorvoNo";

    private readonly IPackageDetector _packageDetector;
    private readonly string _uiExecutablePath;
    private readonly ILogger<WindowsAutoStartService> _logger;

    /// <summary>
    /// Initialises a new <see cref="WindowsAutoStartService"/>.
    /// </summary>
    /// <param name="packageDetector">Service to detect whether the process is packaged as MSIX.</param>
    /// <param name="uiExecutablePath">Absolute path to the UI executable for the unpackaged registry fallback.</param>
    /// <param name="logger">Logger for the auto-start service.</param>
    public WindowsAutoStartService(
        IPackageDetector packageDetector,
        string uiExecutablePath,
        ILogger<WindowsAutoStartService> logger)
    {
        _packageDetector = packageDetector ?? throw new ArgumentNullException(nameof(packageDetector));
        if (string.IsNullOrWhiteSpace(uiExecutablePath))
        {
            throw new ArgumentException("UI executable path must not be empty.", nameof(uiExecutablePath));
        }
        _uiExecutablePath = uiExecutablePath;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets the current auto-start state for the application.
    /// </summary>
    /// <param name="ct">Token to cancel the operation.</param>
    public async Task<AutoStartState> GetStateAsync(CancellationToken ct = default)
    {
        // Each operation branches on packaging because packaged apps use a StartupTask and
        // unpackaged ones use the HKCU Run key; the two stores never mix.
        if (_packageDetector.IsPackaged)
        {
            return await GetMsixStateAsync(ct).ConfigureAwait(false);
        }

        return GetRegistryState();
    }

    /// <summary>
    /// Enables auto-start and returns the resulting state.
    /// </summary>
    /// <param name="ct">Token to cancel the operation.</param>
    public async Task<AutoStartState> EnableAsync(CancellationToken ct = default)
    {
        if (_packageDetector.IsPackaged)
        {
            return await EnableMsixAsync(ct).ConfigureAwait(false);
        }

        return EnableRegistry();
    }

    /// <summary>
    /// Disables auto-start.
    /// </summary>
    /// <param name="ct">Token to cancel the operation.</param>
    public async Task DisableAsync(CancellationToken ct = default)
    {
        if (_packageDetector.IsPackaged)
        {
            await DisableMsixAsync(ct).ConfigureAwait(false);
        }
        else
        {
            DisableRegistry();
        }
    }

    private async Task<AutoStartState> GetMsixStateAsync(CancellationToken ct)
    {
        try
        {
            var startupTask = await StartupTask.GetAsync(StartupTaskId).AsTask().ConfigureAwait(false);
            return MapMsixState(startupTask.State);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get MSIX startup task state");
            return AutoStartState.NotSupported;
        }
    }

    private async Task<AutoStartState> EnableMsixAsync(CancellationToken ct)
    {
        try
        {
            var startupTask = await StartupTask.GetAsync(StartupTaskId).AsTask().ConfigureAwait(false);
            // RequestEnableAsync is only attempted from plain Disabled; DisabledByUser and the
            // policy states are returned unchanged, because only the user or policy can lift them.
            if (startupTask.State == StartupTaskState.Disabled)
            {
                var result = await startupTask.RequestEnableAsync().AsTask().ConfigureAwait(false);
                return MapMsixState(result);
            }

            return MapMsixState(startupTask.State);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enable MSIX startup task");
            return AutoStartState.NotSupported;
        }
    }

    private async Task DisableMsixAsync(CancellationToken ct)
    {
        try
        {
            var startupTask = await StartupTask.GetAsync(StartupTaskId).AsTask().ConfigureAwait(false);
            // Disable failures are logged and swallowed, so DisableAsync never throws in packaged
            // mode.
            startupTask.Disable();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to disable MSIX startup task");
        }
    }

    /// <summary>
    /// DisabledByUser collapses to Disabled, and any unknown future state also reads as Disabled.
    /// </summary>
    private static AutoStartState MapMsixState(StartupTaskState state) => state switch
    {
        StartupTaskState.Enabled => AutoStartState.Enabled,
        StartupTaskState.Disabled => AutoStartState.Disabled,
        StartupTaskState.DisabledByUser => AutoStartState.Disabled,
        StartupTaskState.EnabledByPolicy => AutoStartState.EnabledByPolicy,
        StartupTaskState.DisabledByPolicy => AutoStartState.DisabledByPolicy,
        _ => AutoStartState.Disabled,
    };

    private static AutoStartState GetRegistryState()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey);
        var value = key?.GetValue(RegistryValueName);
        // Any value under the name counts as enabled, even if it points to another executable
        // path.
        return value is not null ? AutoStartState.Enabled : AutoStartState.Disabled;
    }

    private AutoStartState EnableRegistry()
    {
        // The Run key is opened, not created; if it is absent, auto-start is reported as
        // NotSupported.
        using var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, writable: true);
        if (key is null)
        {
            _logger.LogWarning("Cannot open Run registry key for writing");
            return AutoStartState.NotSupported;
        }

        // The path is quoted so a path containing spaces is taken as one argument; "--minimized"
        // is passed on every login start.
        var command = $"\"{_uiExecutablePath}\" --minimized";
        key.SetValue(RegistryValueName, command, RegistryValueKind.String);
        _logger.LogInformation("Auto-start enabled via registry: {ExePath}", _uiExecutablePath);
        return AutoStartState.Enabled;
    }

    private void DisableRegistry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryRunKey, writable: true);
        // Deletion only happens when the value exists, and a missing Run key is simply a no-op.
        if (key?.GetValue(RegistryValueName) is not null)
        {
            key.DeleteValue(RegistryValueName, throwOnMissingValue: false);
            _logger.LogInformation("Auto-start disabled (registry entry removed)");
        }
    }
}
