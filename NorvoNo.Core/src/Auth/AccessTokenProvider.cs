using NorvoNo.Core.Abstractions;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace NorvoNo.Core.Auth;

/// <summary>Serves a valid access token, and refreshes it when needed — proactively shortly before expiry and reactively after a 401.</summary>
/// <remarks>
/// Every refresh attempt runs under an inter-process lock and re-reads the stored pair first, so another connection or another process that
/// already rotated the tokens is adopted instead of being presented a refresh token that is already spent. A session the server tells us to
/// abandon — the refresh token is rejected — ends with a single <c>SessionExpired</c> event. A transiently unreachable token endpoint keeps
/// the session, backing off exponentially from the base delay to five minutes, so an outage neither spends the remaining grace lifetime nor
/// floods the log.
/// </remarks>
public sealed class AccessTokenProvider : IAccessTokenProvider
{
    /// <summary>Refresh this long before the access token expires, so a request in flight when the token ages out is not rejected.</summary>
    public static readonly TimeSpan DefaultRefreshSkew = TimeSpan.FromMinutes(5.0);

    /// <summary>First retry delay after a transient refresh failure. Grows exponentially up to <see cref="DefaultBackoffMax"/>.</summary>
    public static readonly TimeSpan DefaultBackoffBase = TimeSpan.FromSeconds(15.0);

    /// <summary>Upper bound of the retry delay after a transient refresh failure.</summary>
    public static readonly TimeSpan DefaultBackoffMax = TimeSpan.FromMinutes(5.0);

    /// <summary>How long a caller queues up for the inter-process auth lock before giving up and serving the current access token.</summary>
    public static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(60.0);

    private readonly ICredentialStore _store;
    private readonly Func<IOAuth2TokenClient> _tokenClientFactory;
    private readonly ILogger<AccessTokenProvider> _logger;
    private readonly TimeProvider _time;
    private readonly TimeSpan _skew;
    private readonly IInterProcessLock _lock;
    private readonly TimeSpan _backoffBase;
    private readonly TimeSpan _backoffMax;
    private readonly TimeSpan _lockTimeout;

    private readonly object _sync = new();
    private Task<JobResult>? _inflight;
    private PendingWrite? _pending;
    private DateTimeOffset _nextFlushAt;
    private BackoffState? _backoff;

    /// <summary>
    /// Creates the provider.
    /// </summary>
    /// <param name="store">Persisted credential store.</param>
    /// <param name="tokenClientFactory">
    /// Factory for a short-lived <see cref="IOAuth2TokenClient"/>; it is called once per refresh.
    /// </param>
    /// <param name="logger">Logger.</param>
    /// <param name="timeProvider">Clock (injectable for tests).</param>
    /// <param name="refreshSkew">Refresh this long before access-token expiry. Default 5 min.</param>
    /// <param name="interProcessLock">
    /// Serialises refreshes across connections and processes. Defaults to an in-process lock.
    /// </param>
    /// <param name="backoffBase">First retry delay after a transient failure. Default 15 s.</param>
    /// <param name="backoffMax">Maximum retry delay after a transient failure. Default 5 min.</param>
    /// <param name="lockTimeout">Longest a caller waits for the auth lock. Default 60 s.</param>
    public AccessTokenProvider(
        ICredentialStore store,
        Func<IOAuth2TokenClient> tokenClientFactory,
        ILogger<AccessTokenProvider> logger,
        TimeProvider? timeProvider = null,
        TimeSpan? refreshSkew = null,
        IInterProcessLock? interProcessLock = null,
        TimeSpan? backoffBase = null,
        TimeSpan? backoffMax = null,
        TimeSpan? lockTimeout = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _tokenClientFactory = tokenClientFactory ?? throw new ArgumentNullException(nameof(tokenClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = timeProvider ?? TimeProvider.System;
        _skew = refreshSkew ?? DefaultRefreshSkew;
        _lock = interProcessLock ?? new InProcessInterProcessLock();
        _backoffBase = backoffBase ?? DefaultBackoffBase;
        _backoffMax = backoffMax ?? DefaultBackoffMax;
        _lockTimeout = lockTimeout ?? DefaultLockTimeout;
    }

    /// <summary>Raised once when the refresh token is rejected; pending requests then fail with <c>SessionExpiredException</c>.</summary>
    public event EventHandler? SessionExpired;

    /// <inheritdoc />
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        var current = await ReadEffectiveAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(current.AccessToken))
        {
            return null;
        }

        // Without a refresh token nothing can be renewed, so the token is served as is, even when
        // expired.
        if (!current.HasRefreshToken)
        {
            return current.AccessToken;
        }

        // A pending unsaved write forces the refresh path even for a fresh token, because only
        // that path flushes it to the store.
        var storeDegraded = HasPendingDue();
        var tokenDue = current.AccessTokenExpiresAt is { } expiry && IsDue(expiry);
        if (!storeDegraded && !tokenDue)
        {
            return current.AccessToken;
        }

        // The cooldown is bypassed when a write is pending, so a refresh-token cooldown cannot
        // delay saving tokens already obtained.
        if (!storeDegraded && InCooldown(current.RefreshToken, out _))
        {
            // Another caller just failed to renew; serve the still-valid token instead of retrying (and logging) behind their back.
            return current.AccessToken;
        }

        _logger.LogInformation("Access token expires soon or a store write is pending, refreshing proactively");
        // Transient and Failed outcomes fall through: the re-read serves whatever is current,
        // which may still be the old token.
        if ((await RunSharedAsync(rejectedAccessToken: null, ct).ConfigureAwait(false)).Outcome == Outcome.SessionEnded)
        {
            throw new SessionExpiredException();
        }

        return (await ReadEffectiveAsync(ct).ConfigureAwait(false)).AccessToken;
    }

    /// <inheritdoc />
    public async Task<bool> TryRefreshAfterUnauthorizedAsync(string? rejectedAccessToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rejectedAccessToken))
        {
            return false;
        }

        // Two rounds allow one NotNeeded race, in which the store changed but the new token is
        // still the rejected one, before giving up.
        for (var round = 0; round < 2; round++)
        {
            var snapshot = await ReadEffectiveAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(snapshot.AccessToken))
            {
                throw new SessionExpiredException();
            }

            if (!string.Equals(snapshot.AccessToken, rejectedAccessToken, StringComparison.Ordinal))
            {
                return true;
            }

            if (!snapshot.HasRefreshToken)
            {
                return false;
            }

            // The cooldown applies only to this refresh token, so callers stop sending it again
            // while the server is backing off.
            if (InCooldown(snapshot.RefreshToken, out var terminal))
            {
                if (terminal is not null)
                {
                    // Every caller on a rejected token gets the real refusal, not just the one that ran the failed refresh.
                    throw new TokenRefreshFailedException(terminal.Message, terminal.StatusCode, terminal.OAuthError, null);
                }

                return false;
            }

            var result = await RunSharedAsync(rejectedAccessToken, ct).ConfigureAwait(false);
            switch (result.Outcome)
            {
                case Outcome.Refreshed:
                    return true;

                case Outcome.NoCredentials:
                case Outcome.SessionEnded:
                    throw new SessionExpiredException();

                case Outcome.Failed:
                    throw result.Failure!;

                // NoRefreshToken and Transient leave the session intact; the caller just cannot
                // retry now.
                default:
                    return false;

                case Outcome.NotNeeded:
                    // A newer access token is already in the store; retry the request with that snapshot (once more).
                    break;
            }
        }

        // After two NotNeeded rounds, success means only that a different non-empty access token
        // is now stored.
        var effective = await ReadEffectiveAsync(ct).ConfigureAwait(false);
        return !string.IsNullOrWhiteSpace(effective.AccessToken)
            && !string.Equals(effective.AccessToken, rejectedAccessToken, StringComparison.Ordinal);
    }

    private async Task<JobResult> RunSharedAsync(string? rejectedAccessToken, CancellationToken ct)
    {
        Task<JobResult> job;
        lock (_sync)
        {
            // Single-flight: the first caller's rejectedAccessToken decides what the shared job
            // checks, and every caller that arrives while it runs gets that same result. Task.Run
            // detaches the job from the first caller's cancellation and context.
            job = _inflight ?? (_inflight = Task.Run(() => RunJobAsync(rejectedAccessToken)));
        }

        // WaitAsync only stops this caller's wait; the shared job runs on.
        return await job.WaitAsync(ct).ConfigureAwait(false);
    }

    private async Task<JobResult> RunJobAsync(string? rejectedAccessToken)
    {
        JobResult result;
        try
        {
            IAsyncDisposable interProcessLock;
            try
            {
                // The timeout bounds only the lock wait. A timeout is not recorded as a failure,
                // so it adds no backoff.
                using var lockWait = new CancellationTokenSource(_lockTimeout);
                interProcessLock = await _lock.AcquireAsync(lockWait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Could not get the auth lock within {Timeout}; skipping this refresh", _lockTimeout);
                return new JobResult(Outcome.Transient);
            }

            await using (interProcessLock.ConfigureAwait(false))
            {
                result = await RefreshUnderLockAsync(rejectedAccessToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // _inflight is cleared in finally, so a job that throws or times out on the lock never
            // blocks later refreshes. It is cleared before SessionExpired is raised, so a handler
            // that asks for a token starts a fresh job rather than joining this one.
            lock (_sync)
            {
                _inflight = null;
            }
        }

        if (result.Outcome == Outcome.SessionEnded)
        {
            RaiseSessionExpired();
        }

        return result;
    }

    private async Task<JobResult> RefreshUnderLockAsync(string? rejectedAccessToken)
    {
        var snapshot = await ReadAndFlushPendingAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(snapshot.AccessToken))
        {
            return new JobResult(Outcome.NoCredentials);
        }

        if (!snapshot.HasRefreshToken)
        {
            return new JobResult(Outcome.NoRefreshToken);
        }

        // With no rejected token this is a proactive refresh, still needed only if the stored
        // expiry is due. A stored pair with no expiry is never due, so it counts as NotNeeded. A
        // reactive refresh is still needed only while the store holds the exact token that was
        // rejected.
        var stillCurrent = rejectedAccessToken is null
            ? snapshot.AccessTokenExpiresAt is { } expiry && IsDue(expiry)
            : string.Equals(snapshot.AccessToken, rejectedAccessToken, StringComparison.Ordinal);
        if (!stillCurrent)
        {
            // Another caller or process rotated the tokens while we waited for the lock; serve what is stored now.
            _logger.LogInformation("Another caller or process already refreshed the access token");
            return new JobResult(Outcome.NotNeeded);
        }

        if (InCooldown(snapshot.RefreshToken, out var terminal))
        {
            // A recent failure with this same refresh token is still cooling down; a hard refusal recorded with it is handed on.
            return terminal is null ? new JobResult(Outcome.Transient) : new JobResult(Outcome.Failed, terminal);
        }

        // The refresh request is not cancelled: it is the last thing that can renew the session.
        OAuth2TokenResponse response;
        try
        {
            // Cancelling mid-request could lose a rotated refresh token that the server has
            // already issued.
            response = await _tokenClientFactory().RefreshAsync(snapshot.RefreshToken, CancellationToken.None).ConfigureAwait(false);
        }
        catch (BrowserLoginException ex)
        {
            return await HandleRefreshFailureAsync(snapshot, ex).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Unexpected errors are treated like transient ones: backoff grows and the credentials
            // are kept.
            _logger.LogError(ex, "Token refresh failed unexpectedly; keeping the session");
            RecordFailure(snapshot.RefreshToken, null);
            return new JobResult(Outcome.Transient);
        }

        // When the server does not rotate, the existing refresh token stays valid and is stored
        // again.
        var rotated = !string.IsNullOrWhiteSpace(response.RefreshToken);
        var next = new AuthCredentialSnapshot(
            response.AccessToken,
            rotated ? response.RefreshToken : snapshot.RefreshToken,
            response.ExpiresIn is { } life ? _time.GetUtcNow() + life : null);
        // The replaced refresh token is passed on so a failed write can still be matched later.
        await PersistAsync(next, snapshot.RefreshToken).ConfigureAwait(false);
        ResetBackoff();
        _logger.LogInformation("Access token refreshed (refresh token rotated: {Rotated}, expires in {ExpiresIn})", rotated, response.ExpiresIn);
        return new JobResult(Outcome.Refreshed);
    }

    private async Task<JobResult> HandleRefreshFailureAsync(AuthCredentialSnapshot snapshot, BrowserLoginException ex)
    {
        if (IsGrantRejected(ex))
        {
            // The store is cleared only if it still holds the refresh token that was just
            // rejected. A sign-in or rotation elsewhere since the read is kept.
            if (!await AuthCredentialSlots.ClearIfRefreshTokenAsync(_store, snapshot.RefreshToken, CancellationToken.None).ConfigureAwait(false))
            {
                _logger.LogInformation("Refresh token was rejected but the store already holds newer credentials; keeping them");
                return new JobResult(Outcome.NotNeeded);
            }

            _logger.LogWarning("Refresh token rejected (invalid_grant, HTTP {Status}); the session was cleared", ex.StatusCode);
            // Pending writes and the backoff belong to the ended session and must not carry over
            // into a new sign-in.
            lock (_sync)
            {
                _pending = null;
                _backoff = null;
            }

            return new JobResult(Outcome.SessionEnded);
        }

        if (IsTransient(ex))
        {
            _logger.LogWarning("Token refresh failed (reason {Reason}, HTTP {Status}); keeping the session", ex.Reason, ex.StatusCode);
            RecordFailure(snapshot.RefreshToken, null);
            return new JobResult(Outcome.Transient);
        }

        var failure = new TokenRefreshFailedException(DescribeFailure(ex), ex.StatusCode, ex.OAuthError, ex);
        _logger.LogError(
            "Token refresh refused (reason {Reason}, HTTP {Status}, OAuth2 error {OAuthError}); credentials are kept",
            ex.Reason, ex.StatusCode, ex.OAuthError ?? "(none)");
        // The refusal is kept with the cooldown so later callers on the same rejected token
        // receive it too.
        RecordFailure(snapshot.RefreshToken, failure);
        return new JobResult(Outcome.Failed, failure);
    }

    private static bool IsGrantRejected(BrowserLoginException ex) =>
        ex.Reason == BrowserLoginFailure.TokenExchangeFailed && string.Equals(ex.OAuthError, "invalid_grant", StringComparison.Ordinal);

    private static bool IsTransient(BrowserLoginException ex) =>
        ex.Reason is BrowserLoginFailure.Network or BrowserLoginFailure.OperationCancelled
        || (ex.Reason == BrowserLoginFailure.TokenExchangeFailed && (ex.StatusCode is >= 500 or 408 or 429
            || ex.OAuthError is "temporarily_unavailable" or "server_error"));

    private static string? DescribeFailure(BrowserLoginException ex)
    {
        if (ex.Reason == BrowserLoginFailure.InvalidServerUrl)
        {
            return "The server address is not allowed for sign-in (https is required).";
        }

        var detail = new List<string>();
        if (ex.StatusCode is { } status)
        {
            detail.Add($"HTTP {status}");
        }

        if (!string.IsNullOrEmpty(ex.OAuthError))
        {
            detail.Add(ex.OAuthError);
        }

        return detail.Count == 0 ? "The server refused to renew the session." : "The server refused to renew the session (" + string.Join(", ", detail) + ").";
    }

    private async Task<AuthCredentialSnapshot> ReadEffectiveAsync(CancellationToken ct)
    {
        var stored = await AuthCredentialSlots.ReadAsync(_store, ct).ConfigureAwait(false);
        return OverlayPending(stored);
    }

    private AuthCredentialSnapshot OverlayPending(AuthCredentialSnapshot stored)
    {
        PendingWrite? pending;
        lock (_sync)
        {
            pending = _pending;
        }

        if (pending is null)
        {
            return stored;
        }

        // Pending tokens stay in effect while the store holds either the refresh token they
        // replaced (the failed write) or their own. Any other refresh token means a newer sign-in,
        // so the in-memory pair is stale.
        if (string.Equals(stored.RefreshToken, pending.ReplacedRefreshToken, StringComparison.Ordinal) ||
            string.Equals(stored.RefreshToken, pending.Snapshot.RefreshToken, StringComparison.Ordinal))
        {
            return pending.Snapshot;
        }

        lock (_sync)
        {
            if (ReferenceEquals(_pending, pending))
            {
                _pending = null;
            }
        }

        _logger.LogInformation("Dropping unsaved tokens: the credential store was changed by a newer sign-in");
        return stored;
    }

    /// <summary>Reads the store, overlaying a pending in-memory write, and persists that pending write when the store is writable again.</summary>
    /// <returns>The snapshot to act on: the pending one if a write could not be flushed yet, otherwise what the store holds.</returns>
    private async Task<AuthCredentialSnapshot> ReadAndFlushPendingAsync()
    {
        var stored = await AuthCredentialSlots.ReadAsync(_store, CancellationToken.None).ConfigureAwait(false);
        var effective = OverlayPending(stored);

        PendingWrite? pending;
        lock (_sync)
        {
            pending = _pending;
        }

        // The write is attempted only when the overlay actually chose the pending snapshot.
        // Reference equality is used because OverlayPending returns that exact instance.
        if (pending is null || !ReferenceEquals(effective, pending.Snapshot))
        {
            return effective;
        }

        try
        {
            await AuthCredentialSlots.WriteAsync(_store, pending.Snapshot, CancellationToken.None).ConfigureAwait(false);
            lock (_sync)
            {
                if (ReferenceEquals(_pending, pending))
                {
                    _pending = null;
                }
            }

            _logger.LogInformation("Saved the tokens that could not be written earlier");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "The credential store is still not writable; continuing with the tokens held in memory");
            lock (_sync)
            {
                // The next flush attempt is due after the base delay. Until then, HasPendingDue
                // keeps GetAccessTokenAsync from forcing a refresh on every call.
                _nextFlushAt = _time.GetUtcNow() + _backoffBase;
            }
        }

        return pending.Snapshot;
    }

    private async Task PersistAsync(AuthCredentialSnapshot next, string? replacedRefreshToken)
    {
        // One quick retry after 50 ms covers a briefly locked store before falling back to memory.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await AuthCredentialSlots.WriteAsync(_store, next, CancellationToken.None).ConfigureAwait(false);
                lock (_sync)
                {
                    _pending = null;
                }

                return;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _logger.LogError(ex, "Could not store the refreshed tokens (attempt {Attempt} of 2)", attempt);
                if (1 == attempt)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(50.0)).ConfigureAwait(false);
                }
            }
        }

        lock (_sync)
        {
            // The refresh token this pair replaced is kept so OverlayPending can tell a store
            // still holding the old pair from one changed by a newer sign-in.
            _pending = new PendingWrite(next, replacedRefreshToken);
            _nextFlushAt = _time.GetUtcNow() + _backoffBase;
        }

        _logger.LogError("The refreshed tokens are held in memory only and will be saved at the next opportunity");
    }

    private bool HasPendingDue()
    {
        lock (_sync)
        {
            return null != _pending && _time.GetUtcNow() >= _nextFlushAt;
        }
    }

    /// <summary>
    /// The backoff is keyed by the first 16 hex characters (64 bits) of a SHA-256 hash, so the
    /// cooldown state does not hold the refresh token itself.
    /// </summary>
    private static string Fingerprint(string refreshToken) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(refreshToken)))[..16];

    private bool InCooldown(string refreshToken, out TokenRefreshFailedException? terminal)
    {
        terminal = null;
        lock (_sync)
        {
            if (null == _backoff)
            {
                return false;
            }

            // A different refresh token means the tokens rotated or a new sign-in happened, so the
            // old cooldown no longer applies.
            if (!string.Equals(_backoff.Fingerprint, Fingerprint(refreshToken), StringComparison.Ordinal))
            {
                _backoff = null;
                return false;
            }

            if (_time.GetUtcNow() >= _backoff.NotBefore)
            {
                return false;
            }

            terminal = _backoff.Terminal;
            return true;
        }
    }

    private void RecordFailure(string refreshToken, TokenRefreshFailedException? terminal)
    {
        var fingerprint = Fingerprint(refreshToken);
        lock (_sync)
        {
            if (null == _backoff || !string.Equals(_backoff.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                _backoff = new BackoffState { Fingerprint = fingerprint };
            }

            _backoff.Failures++;
            // The exponent is capped at 16 to keep the product finite before the cap to
            // _backoffMax. With the defaults, failures 1..5 give 15 s, 30 s, 60 s, 120 s and 240
            // s; the sixth would be 480 s and is capped to 300 s.
            var exponential = Math.Pow(2.0, Math.Min(_backoff.Failures - 1, 16));
            var delay = TimeSpan.FromTicks((long)Math.Min(_backoffBase.Ticks * exponential, _backoffMax.Ticks));
            _backoff.NotBefore = _time.GetUtcNow() + delay;
            _backoff.Terminal = terminal;
            _logger.LogInformation("Next token refresh attempt not before {Delay} from now (failure {Count})", delay, _backoff.Failures);
        }
    }

    private void ResetBackoff()
    {
        lock (_sync)
        {
            _backoff = null;
        }
    }

    /// <summary>
    /// Example: expiry at 12:00 with the default 5 min skew makes the token due from 11:55 on.
    /// </summary>
    private bool IsDue(DateTimeOffset expiresAt) => expiresAt - _skew <= _time.GetUtcNow();

    private void RaiseSessionExpired()
    {
        try
        {
            // Handler exceptions are logged and swallowed so the job result still reaches every
            // waiting caller.
            SessionExpired?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A SessionExpired handler threw");
        }
    }

    /// <summary>Outcome of one refresh job; <see cref="Failure"/> ties a <see cref="Outcome.Failed"/> refusal to a <see cref="TokenRefreshFailedException"/> the caller can be given.</summary>
    private sealed record JobResult(Outcome Outcome, TokenRefreshFailedException? Failure = null);

    private enum Outcome
    {
        Refreshed,
        NotNeeded,
        NoCredentials,
        NoRefreshToken,
        Transient,
        Failed,
        SessionEnded,
    }

    /// <summary>Tokens obtained but not written because the store was unavailable; served (never deleted) until the store accepts them.</summary>
    private sealed record PendingWrite(AuthCredentialSnapshot Snapshot, string? ReplacedRefreshToken);

    private sealed class BackoffState
    {
        public required string Fingerprint { get; init; }

        public int Failures { get; set; }

        public DateTimeOffset NotBefore { get; set; }

        /// <summary>Hard refusal recorded with this cooldown; handed to callers on the rejected access token until the cooldown ends.</summary>
        public TokenRefreshFailedException? Terminal { get; set; }
    }
}
