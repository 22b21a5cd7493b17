/*
 * Runs one browser sign-in from start to finish. It makes a fresh PKCE verifier, its S256
 * challenge and a random state, and starts a loopback listener. It then builds the authorize URL
 * with the listener's redirect address, opens it in the browser, waits for the redirect and trades
 * the returned code for tokens through the token client. Once started, the listener is disposed on
 * every path. Each failure along the way becomes a BrowserLoginException whose failure kind names
 * the step that broke, while cancelling the caller's token stays an OperationCanceledException.
 */
using System.Security.Cryptography;
using System.Text;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvoNo.Api;

/// <summary>
/// The browser sign-in (OAuth2 authorization code with PKCE S256 and a loopback redirect). It
/// stores nothing: the caller persists the returned tokens.
/// </summary>
public sealed class BrowserLoginService : IBrowserLoginService
{
    /// <summary>How long the user has to finish signing in in the browser.</summary>
    public static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(5);

    private readonly ILoopbackCallbackServerFactory _listenerFactory;
    private readonly IBrowserLauncher _browser;
    private readonly IOAuth2TokenClient _tokenClient;
    private readonly BrowserLoginOptions _options;
    private readonly ILogger<BrowserLoginService> _logger;

    public BrowserLoginService(
        ILoopbackCallbackServerFactory listenerFactory,
        IBrowserLauncher browser,
        IOAuth2TokenClient tokenClient,
        IOptions<BrowserLoginOptions> options,
        ILogger<BrowserLoginService> logger)
    {
        _listenerFactory = listenerFactory ?? throw new ArgumentNullException(nameof(listenerFactory));
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _tokenClient = tokenClient ?? throw new ArgumentNullException(nameof(tokenClient));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Binds the listener, hands the authorize URL to <paramref name="onAuthorizationUrl"/> (so it
    /// can be shown for opening by hand), opens it in the browser, waits for the redirect and
    /// exchanges the code. Failures are <see cref="BrowserLoginException"/>s; cancelling
    /// <paramref name="ct"/> throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<OAuth2TokenResponse> AuthenticateAsync(Action<Uri>? onAuthorizationUrl = null, CancellationToken ct = default)
    {
        // Resolved first, so a disallowed server address fails with InvalidServerUrl before any
        // port is bound or any browser is opened.
        var authorizeEndpoint = _options.ResolveEndpoint(BrowserLoginOptions.AuthorizePath);
        // 32 random bytes give 44 base64 characters with one '=' of padding, trimmed to a
        // 43-character verifier. That is within the 43 to 128 characters PKCE allows.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge is the SHA-256 of the verifier's ASCII text, base64url-encoded. The
        // verifier itself leaves the process only in the later code exchange.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 24 random bytes encode to exactly 32 characters with no padding. The same value is
        // handed to the listener and compared again below.
        var state = Base64Url(RandomNumberGenerator.GetBytes(24));

        ILoopbackCallbackServer listener;
        try
        {
            // Passing the full candidate count lets the factory try every candidate port in order
            // before giving up.
            listener = _listenerFactory.Start(OAuth2Constants.LoopbackCandidatePorts.Count);
        }
        catch (LoopbackListenerUnavailableException ex)
        {
            throw new BrowserLoginException(BrowserLoginFailure.ListenerUnavailable, ex.Message, innerException: ex);
        }

        using (listener)
        {
            // Query escapes each value, so the redirect URI's colon and slashes reach the server
            // as a single parameter.
            var authorizeUrl = new Uri(authorizeEndpoint.AbsoluteUri + "?" + string.Join("&",
                Query("response_type", "code"),
                Query("client_id", BrowserLoginOptions.ClientId),
                Query("redirect_uri", listener.RedirectUri),
                Query("code_challenge", challenge),
                Query("code_challenge_method", "S256"),
                Query("state", state)));
            // Called before the browser is opened, so the caller already has the URL to show if
            // opening fails.
            onAuthorizationUrl?.Invoke(authorizeUrl);

            // Any launcher failure becomes BrowserLaunchFailed, including the ArgumentException or
            // InvalidOperationException the shell launcher throws. Cancellation is let through
            // unchanged.
            try
            {
                _browser.Open(authorizeUrl);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not open the browser for sign-in");
                throw new BrowserLoginException(BrowserLoginFailure.BrowserLaunchFailed, "Could not open the default browser.", innerException: ex);
            }

            _logger.LogInformation("Waiting for the sign-in redirect on port {Port}", listener.Port);
            AuthorizationCallback callback;
            try
            {
                // The listener skips redirects whose state differs. A TimeoutException from it
                // means CallbackTimeout (five minutes) passed, while a cancelled ct surfaces as
                // OperationCanceledException.
                callback = await listener.WaitForCallbackAsync(state, CallbackTimeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                throw new BrowserLoginException(BrowserLoginFailure.Timeout, "Sign-in was not completed in the browser in time.", innerException: ex);
            }

            // The server's OAuth2 error code is kept on the exception so the caller can report it.
            if (callback.Error is not null)
            {
                _logger.LogWarning("The server redirected with OAuth2 error {Error}", callback.Error);
                throw new BrowserLoginException(
                    BrowserLoginFailure.AuthorizationDenied, "Sign-in was not authorized in the browser.", oauthError: callback.Error);
            }

            // Checked again here even though the listener filters on state, so any callback that
            // gets this far must belong to this attempt.
            if (!string.Equals(callback.State, state, StringComparison.Ordinal))
            {
                throw new BrowserLoginException(BrowserLoginFailure.StateMismatch, "The sign-in redirect does not belong to this request.");
            }

            try
            {
                // The loopback listener returns either an error or a non-empty code, so Code is
                // set here. The same redirect URI as in the authorize request is sent with the
                // exchange.
                var tokens = await _tokenClient.ExchangeCodeAsync(callback.Code!, verifier, listener.RedirectUri, ct).ConfigureAwait(false);
                _logger.LogInformation("Browser sign-in completed");
                return tokens;
            }
            catch (Exception ex) when (ex is not BrowserLoginException and not OperationCanceledException)
            {
                // BrowserLoginExceptions from the token client pass through with their own failure
                // kind. Only other exceptions are reported as Network.
                throw new BrowserLoginException(BrowserLoginFailure.Network, "The token exchange failed.", innerException: ex);
            }
        }
    }

    /// <summary>
    /// Builds one name=value pair with the value escaped by Uri.EscapeDataString. Names are used as
    /// written.
    /// </summary>
    private static string Query(string name, string value) => name + "=" + Uri.EscapeDataString(value);

    /// <summary>
    /// Standard base64 made URL-safe: trailing '=' padding removed, '+' turned into '-' and '/'
    /// into '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
