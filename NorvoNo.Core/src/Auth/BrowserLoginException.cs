namespace NorvoNo.Core.Auth;

/// <summary>A sign-in failure whose message can be shown to the user.</summary>
public class AuthException : Exception
{
    public AuthException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// A browser sign-in or token request failure, classified by <see cref="Reason"/>, with the
/// HTTP status and OAuth2 error code where the server gave them.
/// </summary>
public sealed class BrowserLoginException : AuthException
{
    public BrowserLoginException(
        BrowserLoginFailure reason,
        string message,
        int? statusCode = null,
        string? oauthError = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Reason = reason;
        StatusCode = statusCode;
        OAuthError = oauthError;
    }

    public BrowserLoginFailure Reason { get; }

    public int? StatusCode { get; }

    public string? OAuthError { get; }
}

/// <summary>Every candidate loopback port for the sign-in listener is taken.</summary>
public sealed class LoopbackListenerUnavailableException : Exception
{
    public LoopbackListenerUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
