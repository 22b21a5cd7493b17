namespace NorvoNo.Core.Network;

/// <summary>Network status change event args.</summary>
public sealed class NetworkStatusChangedEventArgs : EventArgs
{
    /// <summary>The status before the change.</summary>
    public NetworkStatus Previous { get; }

    /// <summary>The new status.</summary>
    public NetworkStatus Current { get; }

    /// <summary>Whether the network is an unmetered (WiFi) connection.</summary>
    public bool IsWiFi { get; }

    /// <summary>Initializes a new network status changed notification.</summary>
    /// <param name="previous">The status before the change.</param>
    /// <param name="current">The new status.</param>
    /// <param name="isWiFi">Whether the connection is unmetered.</param>
    public NetworkStatusChangedEventArgs(
        NetworkStatus previous,
        NetworkStatus current,
        bool isWiFi)
    {
        // Stored as given: no check that previous and current differ, so a simulated change may
        // report the same status twice.
        Previous = previous;
        Current = current;
        IsWiFi = isWiFi;
    }
}

/// <summary>
/// Stub <see cref="INetworkMonitor"/> that reports a permanent
/// <see cref="NetworkStatus.Unrestricted"/> status.
/// </summary>
/// <remarks>
/// Useful on platforms where no OS-specific network detection
/// is available. The app always treats the network as unrestricted.
/// </remarks>
public sealed class StubNetworkMonitor : INetworkMonitor
{
    /// <summary>Singleton instance.</summary>
    public static readonly StubNetworkMonitor Instance = new();

    /// <inheritdoc />
    public event EventHandler<NetworkStatusChangedEventArgs>? NetworkStatusChanged;

    /// <inheritdoc />
    public NetworkStatus CurrentStatus => NetworkStatus.Unrestricted;

    /// <inheritdoc />
    public bool IsWiFi => false;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Simulates a network status change.
    /// Useful for testing the gate logic without a real network change.
    /// </summary>
    /// <param name="previous">Simulated previous status.</param>
    /// <param name="current">Simulated current status.</param>
    /// <param name="isWiFi">Whether the simulated connection is unmetered.</param>
    public void SimulateChange(
        NetworkStatus previous,
        NetworkStatus current,
        bool isWiFi = false)
    {
        // Raised synchronously on the calling thread, so handlers run before this method returns.
        // With no subscribers the null-conditional makes this a no-op. The live CurrentStatus and
        // IsWiFi properties stay fixed whatever status is passed here.
        NetworkStatusChanged?.Invoke(this, new NetworkStatusChangedEventArgs(previous, current, isWiFi));
    }
}
