/*
 * Keeps one NATS connection and background consumer loop per team, stored in _teamStates.
 * StartAsync first tears down any existing state for that team, then requires a stored API key,
 * builds connection options using BuildAuthOpts, and starts a loop. The loop turns each message
 * into an event through ParseNatsMessage and awaits the handler for every non-null result. Handler
 * and parse failures are logged per message and the loop keeps going. StopAsync and DisposeAsync
 * remove and dispose the state of every team.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;

namespace NorvoNo.Nats;

/// <summary>
/// Production <see cref="INatsSubscriber"/> using NATS.Net v2.
/// Connects to the NATS server with `UserInfo` auth
/// (username = device type, password = API key or access token).
/// Subscribes to `evmeto.db.items.*.team.{teamId}.file` and forwards file events to the handler.
///
/// Reconnection is automatic (built into NATS.Net v2).
/// If a message handler throws, the error is logged but the subscription continues.
/// </summary>
public sealed class NatsSubscriber : INatsSubscriber, IAsyncDisposable
{
    private readonly NatsOptions _options;
    private readonly ICredentialStore _credentialStore;
    private readonly IAccessTokenProvider? _tokenProvider;
    private readonly ILogger<NatsSubscriber> _logger;

    /// <summary>
    /// Owns one team's connection, cancellation source and loop. Disposal cancels first so the
    /// loop's await foreach can end, then disposes the connection, and disposes the source last.
    /// </summary>
    private sealed class TeamSubscriptionState : IAsyncDisposable
    {
        public NatsConnection Connection { get; }
        public CancellationTokenSource Cts { get; }
        public Task ConsumerLoop { get; }

        public TeamSubscriptionState(NatsConnection connection, CancellationTokenSource cts, Task consumerLoop)
        {
            Connection = connection;
            Cts = cts;
            ConsumerLoop = consumerLoop;
        }

        public async ValueTask DisposeAsync()
        {
            await Cts.CancelAsync().ConfigureAwait(false);
            try
            {
                // If the loop has not finished within five seconds, WaitAsync throws
                // TimeoutException. This is swallowed, and disposal goes on with the loop possibly
                // still running.
                await ConsumerLoop.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch
            {
                // Consumer loop exited or was cancelled
            }
            await Connection.DisposeAsync().ConfigureAwait(false);
            Cts.Dispose();
        }
    }

    /// <summary>
    /// Keyed by team id with the default ordinal comparer, so "Team" and "team" are separate
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, TeamSubscriptionState> _teamStates = new();

    public NatsSubscriber(
        IOptions<NatsOptions> options,
        ICredentialStore credentialStore,
        ILogger<NatsSubscriber> logger,
        IAccessTokenProvider? tokenProvider = null)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _tokenProvider = tokenProvider;
    }

    /// <summary>
    /// With the callback, initialToken is ignored and the provider is asked for a token whenever
    /// the client needs credentials, so reconnects can pick up a refreshed token. With the static
    /// pair, the same key is reused for the connection's lifetime.
    /// </summary>
    internal NatsAuthOpts BuildAuthOpts(string initialToken)
    {
        // Refresh-aware NATS auth.
        // Only wire the callback when:
        //   (a) we have an IAccessTokenProvider
        //   (b) the configured credential key is the default "norvono-api-key".
        // Otherwise the static username/password pair is used.
        if (_tokenProvider is null
            || !string.Equals(_options.CredentialKey, ICredentialStore.DefaultApiKeyId, StringComparison.Ordinal))
        {
            return new NatsAuthOpts
            {
                Username = _options.Username,
                Password = initialToken,
            };
        }

        return new NatsAuthOpts
        {
            AuthCredCallback = async (_, ct) =>
            {
                var fresh = await _tokenProvider.GetAccessTokenAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(fresh))
                {
                    // Throwing here makes that connection attempt fail rather than log in with an
                    // empty password.
                    throw new InvalidOperationException("No credentials available for NATS - sign in first");
                }
                return NatsAuthCred.FromUserInfo(_options.Username, fresh);
            },
        };
    }

    /// <inheritdoc />
    public async Task StartAsync(string teamId, Func<NatsItemEvent, CancellationToken, Task> handler, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentNullException.ThrowIfNull(handler);

        // The old state is disposed before a new one is built, so the same team never has two
        // loops delivering events.
        if (_teamStates.TryRemove(teamId, out var existing))
        {
            await existing.DisposeAsync().ConfigureAwait(false);
        }

        // The key is required even when BuildAuthOpts later chooses the token callback and ignores
        // it.
        var apiKey = await _credentialStore.GetApiKeyAsync(_options.CredentialKey, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(apiKey))
        {
            throw new InvalidOperationException(
                "No API key configured - run 'norvono login' first");
        }

        // Reconnect waits range from 1 to 30 seconds, and -1 removes the retry limit.
        var opts = new NatsOpts
        {
            Url = _options.Url,
            Name = $"norvono-windows-{teamId}",
            AuthOpts = BuildAuthOpts(apiKey),
            ReconnectWaitMax = TimeSpan.FromSeconds(30),
            ReconnectWaitMin = TimeSpan.FromSeconds(1),
            MaxReconnectRetry = -1, // infinite retries
        };

        var connection = new NatsConnection(opts);
        // Because the source is linked, cancelling the caller's token also stops the loop. The
        // state stays in _teamStates until StopAsync or the next StartAsync for the team.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The wildcard matches exactly one token, the action. For team "t1", this matches
        // evmeto.db.items.UPDATE.team.t1.file.
        var subject = $"evmeto.db.items.*.team.{teamId}.file";

        _logger.LogInformation("Starting NATS subscription on {Subject}", subject);

        var consumerTask = Task.Run(async () =>
        {
            try
            {
                await foreach (var msg in connection.SubscribeAsync<byte[]>(subject, cancellationToken: cts.Token))
                {
                    try
                    {
                        var evt = ParseNatsMessage(msg);
                        if (evt is not null)
                        {
                            // The handler is awaited inline, so messages are processed one at a
                            // time in arrival order.
                            await handler(evt, cts.Token).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "NATS message handler failed for subject {Subject}", msg.Subject);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("NATS subscription cancelled for team {TeamId}", teamId);
            }
            catch (Exception ex)
            {
                // Any other failure ends this team's loop for good; nothing restarts it.
                _logger.LogError(ex, "NATS subscriber loop crashed for team {TeamId}", teamId);
            }
        }, cts.Token);

        var state = new TeamSubscriptionState(connection, cts, consumerTask);
        _teamStates[teamId] = state;

        _logger.LogInformation("NATS subscriber started for team {TeamId}", teamId);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken ct = default)
    {
        // Keys are snapshotted first, and TryRemove skips entries another caller removed
        // meanwhile. The logged count is the snapshot size.
        var teams = _teamStates.Keys.ToList();
        foreach (var teamId in teams)
        {
            if (_teamStates.TryRemove(teamId, out var state))
            {
                await state.DisposeAsync().ConfigureAwait(false);
            }
        }
        _logger.LogInformation("NATS subscriber stopped ({Count} team(s))", teams.Count);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    private NatsItemEvent? ParseNatsMessage(NatsMsg<byte[]> msg)
    {
        // An empty body carries no payload and is skipped silently.
        if (msg.Data is null || msg.Data.Length == 0)
        {
            return null;
        }

        // Extract action from NATS subject: evmeto.db.items.{action}.team.{teamId}.file
        var subjectParts = msg.Subject.Split('.');
        // Subject parts are evmeto.db.items.{action}.team.{teamId}.file, seven in all, with the
        // action at index 3.
        if (subjectParts.Length < 7)
        {
            _logger.LogWarning("Unexpected NATS subject format: {Subject}", msg.Subject);
            return null;
        }
        // For evmeto.db.items.UPDATE.team.t1.file, the split yields seven parts and index 3 is
        // "UPDATE".
        var natsSubjectAction = subjectParts[3];

        NatsRealtimePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<NatsRealtimePayload>(msg.Data, JsonOpts);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to deserialize NATS payload from {Subject}", msg.Subject);
            return null;
        }

        // A body of JSON null deserializes to null. Otherwise effectiveEvent wins when it is
        // INSERT, UPDATE or DELETE in any letter case ("update" becomes "UPDATE"); any other
        // value, including empty, falls back to the subject's action token.
        if (payload is null) return null;

        // Determine the action: prefer the effective event from the payload
        var action = payload.EffectiveEvent.ToUpperInvariant() switch
        {
            "INSERT" => "INSERT",
            "UPDATE" => "UPDATE",
            "DELETE" => "DELETE",
            _ => natsSubjectAction,
        };

        Item item;
        try
        {
            // ToItem throws when the payload lacks a record object, so a bad record drops only
            // this message.
            item = payload.ToItem();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to convert NATS payload to Item from {Subject}", msg.Subject);
            return null;
        }

        // When dispatchedAt is absent, DispatchedAt is default(DateTimeOffset).
        return new NatsItemEvent(action, item, payload.DispatchedAt);
    }

    /// <summary>
    /// Shared by all deserializations; case-insensitive matching also accepts keys such as
    /// "EffectiveEvent" alongside the attribute names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
