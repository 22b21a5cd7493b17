namespace NorvoNo.Core.Auth;

/// <summary>
/// Stable failure classification for the browser (PKCE) login flow — mirrors the enum-in-Core
/// pattern <c>AutoStartState</c>/<c>HydrationState</c> already established. The surfacing
/// GUI/tray layer maps each value to its final wizard/tray recovery copy; this enum is only the
/// raw, locale-neutral trigger for that decision, never the final user-facing string by itself.
/// </summary>
public enum BrowserLoginFailure
{
    /// <summary>No loopback port in the eight-port range could be bound.</summary>
    ListenerUnavailable,

    /// <summary>The five-minute listener wait elapsed with no accepted authorization callback.</summary>
    Timeout,

    /// <summary>A callback arrived but its <c>state</c> did not match the request's (CSRF/spoofing defense).</summary>
    StateMismatch,

    /// <summary>The browser redirect carried an OAuth authorization error (the user denied access).</summary>
    AuthorizationDenied,

    /// <summary>State validated and a code arrived, but the token exchange itself returned a non-success status.</summary>
    TokenExchangeFailed,

    /// <summary>
    /// A successful exchange response was missing, or carried empty, a mandatory token — "unknown
    /// expiry" is deliberately not a silent fallback for a login <i>acquisition</i> (the
    /// transparent in-session refresh path is a separate policy; see <c>FallbackAccessTokenProvider</c>).
    /// </summary>
    InvalidTokenResponse,

    /// <summary>A transport-level failure (DNS, refused connection, gateway timeout) reaching the token endpoint.</summary>
    Network,

    /// <summary>The external-browser launch call itself failed (no default browser handler, etc.) before any authorization could happen.</summary>
    BrowserLaunchFailed,

    /// <summary>The saved server URL could not be turned into a valid token/authorize endpoint URI.</summary>
    InvalidServerUrl,

    /// <summary>The token request was cancelled or timed out before the server answered.</summary>
    OperationCancelled,
}
