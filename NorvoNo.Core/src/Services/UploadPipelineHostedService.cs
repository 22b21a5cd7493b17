using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Sync;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Core.Services;

/// <summary>
/// Runs the upload pipeline's loop for the lifetime of the host. The user's stored manual pause and
/// network policy are applied before the loop starts, so they hold across restarts.
/// </summary>
public sealed class UploadPipelineHostedService : BackgroundService
{
    private readonly UploadPipeline _pipeline;
    private readonly IConfigService _config;
    private readonly IConfigChangeNotifier _configChangeNotifier;
    private readonly ILogger<UploadPipelineHostedService> _logger;

    public UploadPipelineHostedService(
        UploadPipeline pipeline,
        IConfigService config,
        IConfigChangeNotifier configChangeNotifier,
        ILogger<UploadPipelineHostedService> logger)
    {
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _configChangeNotifier = configChangeNotifier ?? throw new ArgumentNullException(nameof(configChangeNotifier));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Stopping the host cancels <paramref name="stoppingToken"/>; the loop then waits for uploads
    /// already in flight before it returns.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var config = await _config.GetConfigAsync(stoppingToken).ConfigureAwait(false);
        _pipeline.ApplyInitialPauseState(config.SyncManuallyPaused);
        // The pipeline reads its metered and Wi-Fi-only policy from the last configuration handed on.
        _configChangeNotifier.NotifyChanged(config);
        if (config.SyncManuallyPaused)
            _logger.LogInformation("Upload pipeline starts paused (paused by the user)");

        await _pipeline.RunLoopAsync(stoppingToken).ConfigureAwait(false);
    }
}
