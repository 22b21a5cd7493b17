namespace NorvoNo.Core.Auth;

/// <summary>
/// The single source of an outbound bearer credential for every evmeto-api call site
/// (<c>EvmetoApiClient</c>, <c>BlobUploader</c>, <c>UploadWorker</c>, namespace handlers,
/// wizard screens — all of them, so none keeps reading the stored API key directly). The
/// implementation decides per-call, transparently, whether the stored "admin" API key is once
/// again within its useful lifetime or a browser-PKCE access token needs refreshing first.
/// </summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// Fires at most once per "stored tokens became unusable and a refresh attempt also failed"
    /// transition — NOT on every 401 from an unrelated cause, and NOT again until useful access
    /// has been restored and lost a second time.
    /// </summary>
    event EventHandler? SessionExpired;

    /// <summary>
    /// Returns the bearer credential to use right now: the stored access token when its expiry
    /// is still comfortably far out, otherwise a freshly
    /// refreshed one. No refresh token, or a refresh attempt that fails, falls back to the
    /// stored value unchanged — exactly today's behavior for an admin API key (or any session
    /// that predates expiry tracking).
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);

    /// <summary>
    /// Called right after an API request failed with HTTP 401 while presenting exactly
    /// <paramref name="rejectedAccessToken"/>. Returns <c>true</c> when a refresh was performed
    /// under the coordination lock and a <i>different</i> (newer) stored token now exists — the
    /// caller should retry its request exactly once. Returns <c>false</c> when no refresh
    /// material exists or the refresh itself failed (<see cref="SessionExpired"/> has already
    /// been raised in that case if useful access was genuinely revoked). Never triggers a second
    /// immediate refresh for the same rejected token.
    /// </summary>
    Task<bool> TryRefreshAfterUnauthorizedAsync(string rejectedAccessToken, CancellationToken ct = default);
}
