/*
 * Tracks whether the machine has internet access, whether that access is metered, and whether it
 * runs over WLAN, using the Windows connectivity API. The constructor takes an initial reading,
 * StartAsync subscribes to system change notifications, and DisposeAsync unsubscribes. Each
 * notification re-reads the profile, updates the cached values under a lock, and raises
 * NetworkStatusChanged only when the status or the WiFi flag differs.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Network;
using Windows.Networking.Connectivity;

namespace NorvoNo.Interop;

/// <summary>
/// Windows network monitor. Subscribes to <see cref="NetworkInformation.NetworkStatusChanged"/>
/// and reports status + WiFi flag.
/// </summary>
public sealed class WindowsNetworkMonitor : INetworkMonitor, IAsyncDisposable
{
    private readonly ILogger<WindowsNetworkMonitor> _logger;

    /// <summary>
    /// Guards the status, WiFi flag and started flag, which the system notification thread and
    /// callers of the properties share.
    /// </summary>
    private readonly object _lock = new();
    private NetworkStatus _currentStatus;
    private bool _isWiFi;
    private bool _started;

    public event EventHandler<NetworkStatusChangedEventArgs>? NetworkStatusChanged;

    public NetworkStatus CurrentStatus
    {
        get { lock (_lock) return _currentStatus; }
    }

    public bool IsWiFi
    {
        get { lock (_lock) return _isWiFi; }
    }

    public WindowsNetworkMonitor(ILogger<WindowsNetworkMonitor> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        (_currentStatus, _isWiFi) = ReadCurrentStatus();
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // A repeated call returns early, so the handler is never attached twice.
            if (_started) return Task.CompletedTask;
            _started = true;
        }

        NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;

        _logger.LogInformation(
            "NetworkMonitor started (status={Status}, isWiFi={IsWiFi})", _currentStatus, _isWiFi);

        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
        return ValueTask.CompletedTask;
    }

    private void OnNetworkStatusChanged(object? sender)
    {
        // The profile is queried before taking the lock, so the system call does not run while the
        // lock is held.
        var (newStatus, newIsWiFi) = ReadCurrentStatus();
        NetworkStatus oldStatus;

        lock (_lock)
        {
            oldStatus = _currentStatus;
            var oldIsWiFi = _isWiFi;

            // Notifications that leave both values unchanged are dropped, so subscribers see only
            // real transitions.
            if (newStatus == oldStatus && newIsWiFi == oldIsWiFi) return;

            _currentStatus = newStatus;
            _isWiFi = newIsWiFi;
        }

        _logger.LogInformation(
            "Network status changed: {Prev} → {New}, isWiFi={IsWiFi}",
            oldStatus, newStatus, newIsWiFi);

        // The event is raised outside the lock, so subscribers can read the properties without
        // blocking.
        NetworkStatusChanged?.Invoke(this, new NetworkStatusChangedEventArgs(
            oldStatus, newStatus, newIsWiFi));
    }

    private static (NetworkStatus, bool) ReadCurrentStatus()
    {
        var profile = NetworkInformation.GetInternetConnectionProfile();
        if (profile is null) return (NetworkStatus.Offline, false);

        var connectivity = profile.GetNetworkConnectivityLevel();
        // LocalAccess or ConstrainedInternetAccess also count as Offline, since only
        // InternetAccess passes this check.
        if (connectivity < NetworkConnectivityLevel.InternetAccess)
            return (NetworkStatus.Offline, false);

        var isWiFi = profile.IsWlanConnectionProfile;

        var costType = profile.GetConnectionCost().NetworkCostType;
        // Fixed and Variable cost plans map to Metered, while Unrestricted and Unknown map to
        // Unrestricted.
        var status = costType switch
        {
            NetworkCostType.Fixed => NetworkStatus.Metered,
            NetworkCostType.Variable => NetworkStatus.Metered,
            _ => NetworkStatus.Unrestricted,
        };

        return (status, isWiFi);
    }
}
