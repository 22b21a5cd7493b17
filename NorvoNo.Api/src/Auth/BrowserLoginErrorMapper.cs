/*
 * Turns browser-login failures into one-line CLI messages. The public Describe switches on the
 * exception's runtime type, and hands a BrowserLoginException to the private overload, which
 * switches on its Reason. Details and WithCode add optional HTTP status and OAuth error codes in
 * parentheses.
 */
using NorvoNo.Api.Exceptions;
using NorvoNo.Core.Auth;

namespace NorvoNo.Api.Auth;

/// <summary>
/// Maps failures from the browser-login flow (<see cref="BrowserLoginException"/>, session/token
/// refresh errors, and API failures) to short, user-facing CLI messages.
///
/// The messages describe the failure cause; they never include token material.
/// </summary>
public static class BrowserLoginErrorMapper
{
    /// <summary>
    /// Shared by the Evmeto network and HttpRequestException arm and by
    /// BrowserLoginFailure.Network, so a network failure reads the same whichever layer raised it.
    /// </summary>
    private const string NetworkMessage = "Could not reach the Evmeto server. Check your connection and try again.";

    /// <summary>
    /// Produces the user-facing message for a browser-login failure. The message is a single
    /// plain-text sentence; tokens, secrets and server response bodies are never included.
    /// </summary>
    /// <param name="exception">The failure raised by the browser login.</param>
    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Arms are tried top to bottom, so an exception matching several types gets the first
        // matching message. An EvmetoApiException whose StatusCode is null skips its arm and falls
        // through to the generic message.
        return exception switch
        {
            BrowserLoginException browser => Describe(browser),
            SessionExpiredException => SessionExpiredException.DefaultMessage,
            TokenRefreshFailedException refresh => refresh.Message,
            EvmetoAuthException => "The server did not accept the issued sign-in token (HTTP 401). Try again, or sign in with an API key.",
            EvmetoForbiddenException => "Signed in, but this account is not allowed to use NorvoNo (HTTP 403).",
            EvmetoNetworkException or HttpRequestException => NetworkMessage,
            EvmetoServerException server => $"The Evmeto server reported an error (HTTP {server.StatusCode}). Try again later.",
            EvmetoApiException api when api.StatusCode is { } status => $"The Evmeto server rejected the request (HTTP {status}).",
            _ => "Sign-in failed unexpectedly. Check the log for details.",
        };
    }

    private static string Describe(BrowserLoginException ex)
    {
        // For AuthorizationDenied, only the exact code "access_denied" gets the plain denial.
        // Another code such as "invalid_scope" gives "Sign-in was not authorized in the browser
        // (invalid_scope).", and a null or empty code drops the parentheses.
        return ex.Reason switch
        {
            BrowserLoginFailure.Timeout =>
                "Sign-in timed out: it was not completed in the browser in time. Try again.",
            BrowserLoginFailure.AuthorizationDenied => ex.OAuthError == "access_denied"
                ? "Sign-in was denied in the browser."
                : WithCode("Sign-in was not authorized in the browser", ex.OAuthError) + ".",
            BrowserLoginFailure.StateMismatch =>
                "Sign-in was rejected because the browser response did not match this request (security check failed). Start the sign-in again from this app.",
            BrowserLoginFailure.Network => NetworkMessage,
            BrowserLoginFailure.TokenExchangeFailed => "The server rejected the sign-in" + Details(ex) + ". Try again.",
            BrowserLoginFailure.InvalidTokenResponse =>
                "The server returned an unexpected response during sign-in. Try again later.",
            BrowserLoginFailure.ListenerUnavailable =>
                "Could not start the local sign-in listener on 127.0.0.1 (no free port or blocked by security software). Sign in with an API key instead.",
            BrowserLoginFailure.InvalidServerUrl =>
                "The configured server address is not secure. Sign-in needs an https:// address (http:// is allowed only for localhost); check Evmeto:ApiBaseUrl.",
            BrowserLoginFailure.BrowserLaunchFailed =>
                "Could not open the default browser. Sign in with an API key instead.",
            _ => "Sign-in failed. Check the log for details.",
        };
    }

    /// <summary>
    /// Builds the suffix that TokenExchangeFailed inserts before the final period. With status 400
    /// and OAuthError "invalid_grant" it returns " (HTTP 400, invalid_grant)". With neither it
    /// returns an empty string, giving "The server rejected the sign-in. Try again."
    /// </summary>
    private static string Details(BrowserLoginException ex)
    {
        var parts = new List<string>(capacity: 2);
        if (ex.StatusCode is { } status)
        {
            parts.Add($"HTTP {status}");
        }

        if (!string.IsNullOrEmpty(ex.OAuthError))
        {
            parts.Add(ex.OAuthError);
        }

        return parts.Count == 0 ? string.Empty : " (" + string.Join(", ", parts) + ")";
    }

    /// <summary>
    /// Leaves out the empty "()" when there is no code; the caller appends the closing period.
    /// </summary>
    private static string WithCode(string text, string? code)
        => string.IsNullOrEmpty(code) ? text : text + " (" + code + ")";
}
