/*
 * Ties the network monitor to the generic host's lifecycle: when the host starts, it awaits the
 * monitor's own start and then logs the status it reports.
 */
using NorvoNo.Core.Network;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Core.Services;

public sealed class NetworkMonitorHostedService : IHostedService
{
    private readonly INetworkMonitor _monitor;
    private readonly ILogger<NetworkMonitorHostedService> _logger;

    public NetworkMonitorHostedService(INetworkMonitor monitor, ILogger<NetworkMonitorHostedService> logger)
    {
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _monitor.StartAsync(cancellationToken).ConfigureAwait(false);
        // This logs after the monitor's start completes, so the status and Wi-Fi flag are the
        // values seen right after startup.
        _logger.LogInformation("NetworkMonitor started — current status={Status}, isWiFi={IsWiFi}", _monitor.CurrentStatus, _monitor.IsWiFi);
    }

    /// <summary>
    /// Stopping does nothing and completes at once, so the host never stops the monitor through
    /// this service.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
