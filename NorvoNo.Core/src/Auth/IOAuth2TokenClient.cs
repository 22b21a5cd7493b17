namespace NorvoNo.Core.Auth;

/// <summary>
/// Both calls return the full token response; persisting it is left to the caller.
/// </summary>
public interface IOAuth2TokenClient
{
    /// <summary>
    /// Exchanges an authorization code plus PKCE verifier for tokens. Throws
    /// <see cref="OAuth2UpstreamRejectedException"/> on an upstream (e.g. app-credential)
    /// rejection, <see cref="OAuth2InvalidRequestException"/> on a bad request, or
    /// <see cref="OAuth2TokenResponseException"/> on a malformed/incomplete success response.
    /// </summary>
    Task<OAuth2TokenResponse> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri, CancellationToken ct = default);

    /// <summary>
    /// Rotates an access token using <paramref name="refreshToken"/>. Throws the same exception
    /// types as <see cref="ExchangeCodeAsync"/>, plus an <see cref="OAuth2RefreshRejectedException"/>
    /// (a 401) that the caller treats as "session no longer valid" rather than a retry trigger.
    /// </summary>
    Task<OAuth2TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct = default);
}
