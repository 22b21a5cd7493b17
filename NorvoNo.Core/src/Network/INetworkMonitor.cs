/*
 * Disposable network watcher with current status, a Wi-Fi flag, change events and StartAsync.
 */
namespace NorvoNo.Core.Network;

public interface INetworkMonitor : IAsyncDisposable
{
    event EventHandler<NetworkStatusChangedEventArgs>? NetworkStatusChanged;
    NetworkStatus CurrentStatus { get; }
    bool IsWiFi { get; }
    Task StartAsync(CancellationToken ct = default);
}
