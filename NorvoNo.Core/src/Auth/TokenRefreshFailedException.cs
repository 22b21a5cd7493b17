namespace NorvoNo.Core.Auth;

/// <summary>
/// Thrown when refreshing the session's tokens fails. This is deliberately distinct from
/// <see cref="SessionExpiredException"/>: a failed refresh carries the optional HTTP status code and
/// OAuth error reported for it.
/// </summary>
public sealed class TokenRefreshFailedException : Exception
{
    /// <summary>
    /// Null when the failure carried no HTTP response, for example when the exception came from the
    /// transport.
    /// </summary>
    public int? StatusCode { get; }
    /// <summary>
    /// OAuth error code reported for the refresh, kept apart from the message so callers can branch
    /// on it.
    /// </summary>
    public string? OAuthError { get; }

    public TokenRefreshFailedException(
        string message,
        int? statusCode = null,
        string? oauthError = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        OAuthError = oauthError;
    }
}
