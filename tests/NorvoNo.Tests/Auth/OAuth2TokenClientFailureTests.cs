/*
 * Checks how OAuth2TokenClient classifies failures, in the same terms AccessTokenProvider uses to
 * tell a transient failure from a refused refresh token. FixedAnswer returns a fixed status and
 * JSON body without touching the network, so each case sets up a single server answer. The cases
 * cover a 503, an invalid_grant rejection, an incomplete success body, a refused connection and a
 * refused server URL.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorvoNo.Api;
using NorvoNo.Core.Auth;

namespace NorvoNo.Tests.Auth;

public class OAuth2TokenClientFailureTests
{
    /// <summary>
    /// Answers every request with the same status and body, and sends nothing.
    /// </summary>
    private sealed class FixedAnswer(HttpStatusCode status, string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    private static OAuth2TokenClient Client(string baseUrl, HttpMessageHandler handler) =>
        new(new HttpClient(handler), Options.Create(new BrowserLoginOptions { BaseUrl = baseUrl }), NullLogger<OAuth2TokenClient>.Instance);

    [Fact]
    public async Task Failures_are_classified_the_way_the_token_provider_reads_them()
    {
        // Runs a code exchange when exchange is true and a refresh with R1 otherwise, and returns
        // the BrowserLoginException it must throw.
        async Task<BrowserLoginException> Fails(OAuth2TokenClient client, bool exchange = false) =>
            await Assert.ThrowsAsync<BrowserLoginException>(() => exchange
                ? client.ExchangeCodeAsync("code", "verifier", "http://127.0.0.1:7631/callback")
                : client.RefreshAsync("R1"));

        var unavailable = await Fails(Client("https://localhost", new FixedAnswer(HttpStatusCode.ServiceUnavailable, "")));
        // An empty 503 keeps the status code and has no OAuth error.
        Assert.Equal((BrowserLoginFailure.TokenExchangeFailed, 503, null), (unavailable.Reason, unavailable.StatusCode, unavailable.OAuthError));

        var rejected = await Fails(Client("https://localhost", new FixedAnswer(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}""")));
        // The OAuth error code is read from the 400 response body.
        Assert.Equal((BrowserLoginFailure.TokenExchangeFailed, 400, "invalid_grant"), (rejected.Reason, rejected.StatusCode, rejected.OAuthError));

        // A sign-in needs the refresh token and the lifetime; a refresh may omit the refresh token.
        var partial = new FixedAnswer(HttpStatusCode.OK, """{"access_token":"A","token_type":"Bearer","expires_in":3600}""");
        Assert.Equal(BrowserLoginFailure.InvalidTokenResponse, (await Fails(Client("https://localhost", partial), exchange: true)).Reason);
        // The same body is accepted by a refresh: access token A, no refresh token, and 3600
        // seconds read as one hour.
        Assert.Equal(new OAuth2TokenResponse("A", null, TimeSpan.FromHours(1)), await Client("https://localhost", partial).RefreshAsync("R1"));

        // Nothing listens on port 1, so no answer comes.
        Assert.Equal(BrowserLoginFailure.Network, (await Fails(Client("http://127.0.0.1:1", new SocketsHttpHandler()))).Reason);

        // The handler would answer a refresh with success, as the line above shows, so this
        // failure comes from the plain-http remote URL alone.
        Assert.Equal(BrowserLoginFailure.InvalidServerUrl, (await Fails(Client("http://evmeto.example", partial))).Reason);
    }
}
