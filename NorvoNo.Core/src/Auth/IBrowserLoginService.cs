namespace NorvoNo.Core.Auth;

/// <summary>
/// Orchestrates the loopback browser (PKCE) login flow end to end: generates PKCE/state
/// material, binds the loopback callback listener, opens the authorization URL in the external
/// browser, waits for the evmeto-api redirect, and exchanges the code for tokens. Deliberately
/// separate from <see cref="NorvoNo.Core.Onboarding.IOnboardingService"/>'s existing
/// API-key login path so the reject-and-suppress-on-refresh API-key behavior stays untouched.
/// </summary>
public interface IBrowserLoginService
{
    /// <summary>
    /// Performs a full sign-in and returns the raw token response on success. Throws
    /// <see cref="BrowserLoginException"/> (carrying a <see cref="BrowserLoginFailure"/>) on any
    /// classified failure — listener exhaustion, five-minute timeout, state mismatch, upstream
    /// denial, token-exchange failure, malformed token response, transport failure, or browser
    /// launch failure — ahead of any tokens being persisted or any account being mounted.
    ///
    /// <paramref name="onAuthorizationUrl"/>, when supplied, is invoked synchronously — <b>after
    /// the listener is bound and before the external browser is opened</b> — with the
    /// exact authorization URI this method is about to use. It exists solely so callers (and
    /// tests) can observe the production loopback port without simulating an actual browser
    /// redirect; it must not be used to mutate shared wizard state (it both UI-thread and
    /// background-safe, though production callers marshal to the UI thread themselves).
    /// </summary>
    Task<OAuth2TokenResponse> AuthenticateAsync(Action<Uri>? onAuthorizationUrl = null, CancellationToken ct = default);
}
