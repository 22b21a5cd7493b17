namespace NorvoNo.Core.Auth;

/// <summary>A token endpoint's answer; an absent refresh token on refresh keeps the old one.</summary>
public sealed record OAuth2TokenResponse(string AccessToken, string? RefreshToken, TimeSpan? ExpiresIn);

/// <summary>
/// The browser's redirect to the loopback listener, after its state was checked: an
/// authorization code, or the OAuth2 error the server sent instead.
/// </summary>
public sealed record AuthorizationCallback(string? Code, string State, string? Error);
