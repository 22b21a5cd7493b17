using System.Diagnostics.CodeAnalysis;

namespace NorvoNo.Core.Auth;

/// <summary>
/// The stored sign-in credentials as one value: the access token (an API key or a browser
/// sign-in token), the refresh token and when the access token expires.
/// </summary>
public sealed record AuthCredentialSnapshot(string? AccessToken, string? RefreshToken, DateTimeOffset? AccessTokenExpiresAt)
{
    [MemberNotNullWhen(true, nameof(RefreshToken))]
    public bool HasRefreshToken => !string.IsNullOrEmpty(RefreshToken);
}
