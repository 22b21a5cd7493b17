/*
 * Tests how AccessTokenProvider refreshes tokens, using a fake OAuth2 token client and an
 * in-memory credential store. Each store starts with access token A1 and refresh token R1, due to
 * expire one minute from now, so the first GetAccessTokenAsync already goes to the token client.
 * FakeTokenClient records every refresh token it is given and answers through a delegate the test
 * can replace, so the server's answer can change partway through a test. The two cases show what
 * is stored after a rotation or a non-rotation, and the different outcomes of a transient failure
 * and a rejected refresh token.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Testing;

namespace NorvoNo.Tests.Auth;

public class AccessTokenProviderRefreshTests
{
    private sealed class FakeTokenClient(Func<string, OAuth2TokenResponse> respond) : IOAuth2TokenClient
    {
        /// <summary>
        /// Settable, so a test can change the server's next answer after the provider already holds
        /// this client.
        /// </summary>
        public Func<string, OAuth2TokenResponse> Respond { get; set; } = respond;

        /// <summary>
        /// Refresh tokens in the order they were sent, which shows which stored token each refresh
        /// used.
        /// </summary>
        public List<string> Presented { get; } = [];

        /// <summary>
        /// These tests never exchange an authorization code.
        /// </summary>
        public Task<OAuth2TokenResponse> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri, CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task<OAuth2TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct = default)
        {
            Presented.Add(refreshToken);
            return Task.FromResult(Respond(refreshToken));
        }
    }

    /// <summary>A signed-in store whose access token expires within the refresh skew.</summary>
    private static async Task<(InMemoryCredentialStore Store, AccessTokenProvider Provider)> SignedInAsync(FakeTokenClient client)
    {
        var store = new InMemoryCredentialStore();
        await AuthCredentialSlots.WriteAsync(store, new AuthCredentialSnapshot("A1", "R1", DateTimeOffset.UtcNow.AddMinutes(1)), default);
        // The factory lambda gives the provider the same fake client every time.
        return (store, new AccessTokenProvider(store, () => client, NullLogger<AccessTokenProvider>.Instance));
    }

    [Fact]
    public async Task Refresh_stores_the_rotated_pair_and_keeps_a_refresh_token_the_server_did_not_rotate()
    {
        var client = new FakeTokenClient(_ => new OAuth2TokenResponse("A2", "R2", TimeSpan.FromHours(1)));
        var (store, provider) = await SignedInAsync(client);

        // The near expiry makes this read refresh with R1 and return A2.
        Assert.Equal("A2", await provider.GetAccessTokenAsync());
        var stored = await AuthCredentialSlots.ReadAsync(store, default);
        Assert.Equal(("A2", "R2"), (stored.AccessToken, stored.RefreshToken));
        // The stored expiry comes from the one-hour lifetime and is checked to fall within 55 to
        // 61 minutes from now.
        Assert.InRange(stored.AccessTokenExpiresAt!.Value, DateTimeOffset.UtcNow.AddMinutes(55), DateTimeOffset.UtcNow.AddMinutes(61));

        // After a 401 on A2 the server answers without a new refresh token: R2 stays.
        client.Respond = _ => new OAuth2TokenResponse("A3", null, TimeSpan.FromHours(1));
        Assert.True(await provider.TryRefreshAfterUnauthorizedAsync("A2"));
        stored = await AuthCredentialSlots.ReadAsync(store, default);
        Assert.Equal(("A3", "R2"), (stored.AccessToken, stored.RefreshToken));
        // The refresh after the 401 sent R2, the token stored by the first refresh, not R1.
        Assert.Equal(["R1", "R2"], client.Presented);
    }

    [Fact]
    public async Task A_rejected_refresh_token_ends_the_session_while_a_transient_failure_keeps_it()
    {
        // A 503 during the token exchange, with no OAuth error code, is the transient case.
        var unavailable = new FakeTokenClient(_ => throw new BrowserLoginException(
            BrowserLoginFailure.TokenExchangeFailed, "unavailable", 503));
        var (keptStore, kept) = await SignedInAsync(unavailable);
        var keptExpired = 0;
        kept.SessionExpired += (_, _) => keptExpired++;

        // The refresh fails, yet the still-stored A1 is handed out instead of an error.
        Assert.Equal("A1", await kept.GetAccessTokenAsync());
        Assert.False(await kept.TryRefreshAfterUnauthorizedAsync("A1"));
        var stillStored = await AuthCredentialSlots.ReadAsync(keptStore, default);
        Assert.Equal(("A1", "R1"), (stillStored.AccessToken, stillStored.RefreshToken));
        // A transient failure leaves the session alive, so SessionExpired is not raised.
        Assert.Equal(0, keptExpired);
        // The second call fell in the backoff and did not ask the server again.
        Assert.Single(unavailable.Presented);

        var rejected = new FakeTokenClient(_ => throw new BrowserLoginException(
            BrowserLoginFailure.TokenExchangeFailed, "rejected", 400, "invalid_grant"));
        var (endedStore, ended) = await SignedInAsync(rejected);
        var endedExpired = 0;
        ended.SessionExpired += (_, _) => endedExpired++;

        // A refused refresh token ends the session: the call throws, the event fires once, and all
        // three slots are cleared.
        await Assert.ThrowsAsync<SessionExpiredException>(() => ended.GetAccessTokenAsync());
        Assert.Equal(1, endedExpired);
        Assert.Equal(new AuthCredentialSnapshot(null, null, null), await AuthCredentialSlots.ReadAsync(endedStore, default));
        // Once the session has ended, later calls return null instead of throwing again.
        Assert.Null(await ended.GetAccessTokenAsync());
    }
}
