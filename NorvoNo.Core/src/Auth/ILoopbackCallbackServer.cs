namespace NorvoNo.Core.Auth;

/// <summary>
/// A one-shot loopback listener bound to one of the fixed candidate ports (see
/// <c>OAuth2Constants.LoopbackCandidatePorts</c>) for exactly one browser-login attempt.
/// </summary>
public interface ILoopbackCallbackServer : IDisposable
{
    /// <summary>The exact <c>redirect_uri</c> registered with the evmeto-api authorization session, e.g. <c>http://127.0.0.1:7631/callback</c>.</summary>
    string RedirectUri { get; }

    /// <summary>The loopback port actually bound (one of the candidates).</summary>
    int Port { get; }

    /// <summary>
    /// Waits for exactly one matching authorization callback. Requests that do not target the
    /// exact callback path, do not use method <c>GET</c>, or whose <c>state</c> does not match
    /// <paramref name="expectedState"/> are answered with a plain-text 400 (never an echo of the
    /// received <c>state</c>/<c>code</c> values) and the wait continues for the remaining
    /// duration of <paramref name="timeout"/>; the first valid authorization redirect — success
    /// or classified upstream error — completes the task and resolves the matching browser tab
    /// with a neutral success/failure page.
    /// </summary>
    Task<AuthorizationCallback> WaitForCallbackAsync(string expectedState, TimeSpan timeout, CancellationToken ct = default);
}

/// <summary>
/// Ports are tried in fixed order so the redirect URI always matches one the server has
/// pre-registered; a random port would be rejected.
/// </summary>
public interface ILoopbackCallbackServerFactory
{
    /// <summary>
    /// Binds a loopback listener to the first free port in
    /// <see cref="NorvoNo.Core.Configuration.OAuth2Constants.LoopbackCandidatePorts"/> order,
    /// walking at most <paramref name="maxAttempts"/> candidates. Throws
    /// <see cref="LoopbackListenerUnavailableException"/> when every candidate is already taken.
    /// </summary>
    ILoopbackCallbackServer Start(int maxAttempts);
}
