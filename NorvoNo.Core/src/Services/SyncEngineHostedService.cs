using NorvoNo.Core.Sync;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Core.Services;

/// <summary>
/// Starts the <see cref="SyncEngine"/> with the host and stops it with the host. The engine starts
/// in the background, so starting the host (which the tray app does on its UI thread) does not wait
/// while teams connect and sync. Start, restart and stop run one at a time.
/// </summary>
public sealed class SyncEngineHostedService : BackgroundService
{
    private readonly SyncEngine _engine;
    private readonly ILogger<SyncEngineHostedService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();

    public SyncEngineHostedService(SyncEngine engine, ILogger<SyncEngineHostedService> logger)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _gate.WaitAsync(stoppingToken).ConfigureAwait(false);
        try
        {
            await _engine.StartAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A failed start is logged and leaves the host running, so a restart can try again.
            _logger.LogError(ex, "SyncEngine failed to start");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops the engine and starts it again. The engine connects the teams stored when it starts,
    /// so this takes in teams mounted since. Once the host is stopping it throws
    /// OperationCanceledException and leaves the engine stopped.
    /// </summary>
    public async Task RestartAsync(CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopping.Token);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            _logger.LogInformation("Restarting SyncEngine");
            await _engine.StopAsync(linked.Token).ConfigureAwait(false);
            await _engine.StartAsync(linked.Token).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        // Cancels the start if it is still running and waits for it.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _engine.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        _stopping.Dispose();
        _gate.Dispose();
    }
}
