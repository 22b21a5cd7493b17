/*
 * Checks that BrowserLoginService turns each way a browser sign-in can fail into a
 * BrowserLoginFailure reason, and that cancelling stays an OperationCanceledException. Fakes
 * replace the loopback listener, the browser and the token client, and each case changes just one
 * of them. The approved listener echoes back the state it expects along with a code, so a sign-in
 * gets through the callback and reaches the token exchange, where NoTokens always throws.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorvoNo.Api;
using NorvoNo.Core.Auth;

namespace NorvoNo.Tests.Auth;

public class BrowserLoginServiceFailureTests
{
    /// <summary>
    /// One object acts as both the listener factory and the listener it starts. A null wait makes
    /// Start throw as if no port were free. Started counts calls to Start.
    /// </summary>
    private sealed class FakeListeners(Func<string, CancellationToken, Task<AuthorizationCallback>>? wait) : ILoopbackCallbackServerFactory, ILoopbackCallbackServer
    {
        public int Started { get; private set; }
        public string RedirectUri => "http://127.0.0.1:7631/callback";
        public int Port => 7631;
        public ILoopbackCallbackServer Start(int maxAttempts)
        {
            Started++;
            return wait is null ? throw new LoopbackListenerUnavailableException("busy") : this;
        }

        /// <summary>
        /// wait is non-null here, since Start throws before returning this when it is null.
        /// </summary>
        public Task<AuthorizationCallback> WaitForCallbackAsync(string expectedState, TimeSpan timeout, CancellationToken ct = default) => wait!(expectedState, ct);
        public void Dispose() { }
    }

    private sealed class FakeBrowser(bool fails) : IBrowserLauncher
    {
        public List<Uri> Opened { get; } = [];
        /// <summary>
        /// The URL is recorded before the throw, so a failing launch still shows up in Opened.
        /// </summary>
        public void Open(Uri url) { Opened.Add(url); if (fails) throw new InvalidOperationException("no browser"); }
    }

    private sealed class NoTokens : IOAuth2TokenClient
    {
        /// <summary>
        /// Every code exchange fails as an HTTP request error.
        /// </summary>
        public Task<OAuth2TokenResponse> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri, CancellationToken ct = default) => throw new HttpRequestException("down");
        public Task<OAuth2TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// A new service is built for each call, so the cases share only the fakes passed in.
    /// </summary>
    private static Task<OAuth2TokenResponse> SignIn(FakeListeners listeners, FakeBrowser browser, string baseUrl = "https://evmeto.example", CancellationToken ct = default) =>
        new BrowserLoginService(listeners, browser, new NoTokens(), Options.Create(new BrowserLoginOptions { BaseUrl = baseUrl }), NullLogger<BrowserLoginService>.Instance)
            .AuthenticateAsync(ct: ct);

    /// <summary>
    /// Awaits the sign-in, requires a BrowserLoginException, and returns its reason.
    /// </summary>
    private static async Task<BrowserLoginFailure> Reason(Task task) => (await Assert.ThrowsAsync<BrowserLoginException>(() => task)).Reason;

    [Fact]
    public async Task Every_failure_is_classified_and_cancellation_stays_cancellation()
    {
        var approved = new FakeListeners((state, _) => Task.FromResult(new AuthorizationCallback("code", state, null)));

        // Plain http to a remote host is refused before a listener or browser is involved.
        var browser = new FakeBrowser(fails: false);
        Assert.Equal(BrowserLoginFailure.InvalidServerUrl, await Reason(SignIn(approved, browser, "http://evmeto.example")));
        // Neither a listener start nor a browser launch happened for the refused URL.
        Assert.Equal((0, 0), (approved.Started, browser.Opened.Count));

        Assert.Equal(BrowserLoginFailure.ListenerUnavailable, await Reason(SignIn(new FakeListeners(null), browser)));
        Assert.Equal(BrowserLoginFailure.BrowserLaunchFailed, await Reason(SignIn(approved, new FakeBrowser(fails: true))));
        Assert.Equal(BrowserLoginFailure.Timeout, await Reason(SignIn(new FakeListeners((_, _) => throw new TimeoutException()), browser)));
        // Plain http is accepted for localhost, so this sign-in gets as far as the token exchange,
        // and the HttpRequestException from NoTokens is reported as Network.
        Assert.Equal(BrowserLoginFailure.Network, await Reason(SignIn(approved, browser, "http://localhost:5443")));

        var denied = await Assert.ThrowsAsync<BrowserLoginException>(() =>
            SignIn(new FakeListeners((state, _) => Task.FromResult(new AuthorizationCallback(null, state, "access_denied"))), browser));
        // The OAuth error code from the redirect is kept on the exception.
        Assert.Equal((BrowserLoginFailure.AuthorizationDenied, "access_denied"), (denied.Reason, denied.OAuthError));

        using var cts = new CancellationTokenSource();
        // The wait never ends unless its token is cancelled, so cancelling must come back as
        // cancellation, not as a classified failure.
        var waiting = SignIn(new FakeListeners(async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return null!; }), browser, ct: cts.Token);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }
}
