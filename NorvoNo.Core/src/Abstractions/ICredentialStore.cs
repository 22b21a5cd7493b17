namespace NorvoNo.Core.Abstractions;

public interface ICredentialStore
{
    /// <summary>
    /// These ids are the keys under which secrets are stored; changing one orphans the value
    /// already saved under the old id, which then reads back as null.
    /// </summary>
    const string DefaultApiKeyId = "norvono-api-key";
    const string DefaultRefreshTokenId = "norvono-refresh-token";

    /// <summary>
    /// Tracks when the stored access token expires, independent of whether that token is the
    /// "admin" API key or a browser-authorized PKCE token. The browser flow only writes this
    /// after a successful code exchange, so the access token's presence alone no longer implies
    /// "logged in" once it may have expired.
    /// </summary>
    const string DefaultAccessTokenExpiryId = "norvono-access-token-expiry";

    /// <summary>
    /// Returns null when nothing is stored under the id, which callers treat as not signed in for
    /// that credential.
    /// </summary>
    Task<string?> GetApiKeyAsync(string keyId, CancellationToken ct = default);
    Task SetApiKeyAsync(string keyId, string apiKey, CancellationToken ct = default);
    Task DeleteAsync(string keyId, CancellationToken ct = default);
}
