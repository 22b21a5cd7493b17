using System.Collections.Concurrent;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Orchestrates NATS push subscription with periodic delta polling as a gap-detection backstop.
///
/// NATS events are delivered immediately via <see cref="NatsEventHandler.HandleAsync"/>.
/// The delta poll runs on a configurable interval to catch any events
/// missed during NATS disconnects, slow consumer drops, or stream retention expiry.
///
/// Each team runs under its own CancellationTokenSource and can be stopped individually.
/// </summary>
public sealed class ReliableSyncCoordinator : IAsyncDisposable
{
    private readonly IEvmetoApi _api;
    private readonly INatsSubscriber _nats;
    private readonly NatsEventHandler _eventHandler;
    private readonly ILocalStore _store;
    private readonly ReliableSyncOptions _options;
    private readonly ILogger<ReliableSyncCoordinator> _logger;

    // Per-team CancellationTokenSource for stopping individual team syncs.
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _teamCts = new();

    public ReliableSyncCoordinator(
        IEvmetoApi api,
        INatsSubscriber nats,
        NatsEventHandler eventHandler,
        ILocalStore store,
        ReliableSyncOptions options,
        ILogger<ReliableSyncCoordinator> logger)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _nats = nats ?? throw new ArgumentNullException(nameof(nats));
        _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Starts sync for a team: subscribes to NATS, then loops delta polling.
    /// Both run under the same per-team CancellationToken.
    /// </summary>
    public async Task StartTeamAsync(string teamId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);

        // Linked to the caller's token, so cancelling either that token or this team's source
        // stops both the NATS handler and the polling loop.
        var teamCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A second start for the same team first stops the loops of the earlier one.
        if (_teamCts.ContainsKey(teamId))
            await StopTeamAsync(teamId, ct).ConfigureAwait(false);
        _teamCts[teamId] = teamCts;

        _logger.LogInformation("Starting reliable sync for team {TeamId}", teamId);

        // Initial delta poll to catch up on anything missed while offline.
        await PollDeltaAsync(teamId, teamCts.Token).ConfigureAwait(false);

        // Start NATS subscription; if it fails, the team relies on polling only.
        try
        {
            await _nats.StartAsync(teamId, (evt, token) => _eventHandler.HandleAsync(teamId, evt, token), teamCts.Token)
                .ConfigureAwait(false);
            _logger.LogInformation("NATS subscription active for team {TeamId}", teamId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NATS subscription failed for team {TeamId} - relying on polling only", teamId);
        }

        // Start polling loop.
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(_options.DeltaPollInterval);
            try
            {
                while (await timer.WaitForNextTickAsync(teamCts.Token))
                {
                    try
                    {
                        await PollDeltaAsync(teamId, teamCts.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!teamCts.IsCancellationRequested)
                    {
                        _logger.LogWarning(ex, "Delta poll failed for team {TeamId}", teamId);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Polling loop cancelled for team {TeamId}", teamId);
            }
        }, teamCts.Token);
    }

    /// <summary>Stops sync for a specific team and cancels all background tasks.</summary>
    public async Task StopTeamAsync(string teamId, CancellationToken ct = default)
    {
        if (_teamCts.TryRemove(teamId, out var teamCts))
        {
            await teamCts.CancelAsync().ConfigureAwait(false);
            teamCts.Dispose();
        }

        // Cancelling the team's source ends its subscription loop; the shared subscriber is
        // stopped only once no team is left.
        if (_teamCts.IsEmpty)
        {
            try { await _nats.StopAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Error stopping NATS for team {TeamId}", teamId); }
        }
    }

    /// <summary>Stops all running team syncs.</summary>
    public async Task StopAllAsync(CancellationToken ct = default)
    {
        // Keys are copied first because StopTeamAsync removes entries while this loop runs.
        foreach (var teamId in _teamCts.Keys.ToList())
            await StopTeamAsync(teamId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Paginates through the delta feed since the last known cursor.
    /// Persists the cursor once all pages have been processed.
    /// </summary>
    public async Task PollDeltaAsync(string teamId, CancellationToken ct = default)
    {
        var cursor = await _store.GetSyncCursorAsync(teamId, ct).ConfigureAwait(false);
        // Kept separate from the stored cursor so the final branch can tell whether this team had
        // ever synced before the poll.
        var since = cursor;

        _logger.LogDebug("Delta poll starting for team {TeamId}, cursor={Cursor}", teamId, cursor);
        EvmetoMetrics.DeltaPolls.Add(1, new KeyValuePair<string, object?>("team.id", teamId));
        using var activity = EvmetoActivitySource.Source.StartActivity(EvmetoActivitySource.DeltaPoll, System.Diagnostics.ActivityKind.Internal);
        activity?.SetTag(EvmetoActivitySource.Attributes.TeamId, teamId);

        DeltaResponse response;
        int pageCount = 0;
        int totalEntries = 0;
        do
        {
            response = await _api.GetDeltaAsync(teamId, since, limit: 500, ct).ConfigureAwait(false);
            pageCount++;
            totalEntries += response.Entries.Count;

            foreach (var item in response.Entries)
            {
                // With no stored cursor every entry, on every page, is reported as an insert.
                var evt = new NatsItemEvent(
                    EventType: item.IsDeleted ? "DELETE" : (cursor == null ? "INSERT" : "UPDATE"),
                    Record: item,
                    DispatchedAt: DateTimeOffset.UtcNow);

                await _eventHandler.HandleAsync(teamId, evt, ct).ConfigureAwait(false);
            }

            // Advance the cursor to the next page.
            since = response.NextCursor;

            // Stop paginating if the server doesn't report HasMore.
            if (!response.HasMore || pageCount >= _options.MaxPagesPerPoll)
                break;

            // The loop only exits through the break above, so the while condition is never what
            // ends it.
            response = null!; // release memory before next page
        }
        while (true);

        // The cursor is written only after every page has been handled, so a failure mid-poll
        // replays the same pages next time, and the handler sees duplicates.
        if (since.HasValue)
            await _store.SetSyncCursorAsync(teamId, since.Value, ct).ConfigureAwait(false);
        else if (totalEntries == 0 && cursor == null)
            await _store.SetSyncCursorAsync(teamId, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);

        // Empty polls log only at debug level, keeping periodic polling quiet.
        if (totalEntries > 0)
            _logger.LogInformation("Delta poll: team={TeamId} entries={Count} pages={Pages}",
                teamId, totalEntries, pageCount);

        EvmetoMetrics.DeltaPollPages.Record(pageCount, new KeyValuePair<string, object?>("team.id", teamId));
        activity?.SetTag(EvmetoActivitySource.Attributes.PageCount, pageCount);
        activity?.SetTag(EvmetoActivitySource.Attributes.EntryCount, totalEntries);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAllAsync().ConfigureAwait(false);
    }
}
