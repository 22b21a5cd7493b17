// Stands in for Windows: the connection profile (NetworkInformation) is read from
// System.Net.NetworkInformation; this machine reports no connection cost, so a connection is
// never metered.
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Network;

namespace NorvoNo.Interop;

public sealed class WindowsNetworkMonitor : INetworkMonitor, IAsyncDisposable
{
    private readonly ILogger<WindowsNetworkMonitor> _logger;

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
            if (_started) return Task.CompletedTask;
            _started = true;
        }

        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;

        _logger.LogInformation(
            "NetworkMonitor started (status={Status}, isWiFi={IsWiFi})", _currentStatus, _isWiFi);

        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        return ValueTask.CompletedTask;
    }

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => OnNetworkStatusChanged();

    private void OnAddressChanged(object? sender, EventArgs e) => OnNetworkStatusChanged();

    private void OnNetworkStatusChanged()
    {
        var (newStatus, newIsWiFi) = ReadCurrentStatus();
        NetworkStatus oldStatus;

        lock (_lock)
        {
            oldStatus = _currentStatus;
            if (newStatus == oldStatus && newIsWiFi == _isWiFi) return;
            _currentStatus = newStatus;
            _isWiFi = newIsWiFi;
        }

        _logger.LogInformation(
            "Network status changed: {Prev} → {New}, isWiFi={IsWiFi}", oldStatus, newStatus, newIsWiFi);

        NetworkStatusChanged?.Invoke(this, new NetworkStatusChangedEventArgs(oldStatus, newStatus, newIsWiFi));
    }

    private static (NetworkStatus, bool) ReadCurrentStatus()
    {
        if (!NetworkInterface.GetIsNetworkAvailable()) return (NetworkStatus.Offline, false);

        // Wi-Fi here means any wireless adapter that is up, even while traffic leaves through
        // another adapter, whereas the Windows connection profile reports the kind of the adapter
        // that carries the internet connection.
        var isWiFi = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
            n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
        return (NetworkStatus.Unrestricted, isWiFi);
    }
}
