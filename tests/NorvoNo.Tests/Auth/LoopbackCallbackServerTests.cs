/*
 * Tests the loopback listener that receives the OAuth2 redirect. Stray or malformed requests get a
 * plain-text 400 that echoes nothing back, and only a GET to /callback with the expected state
 * ends the wait, whether it carries a code or an error. Another test covers falling back to the
 * next candidate port and timing out. Every listener is started from the factory with a limit on
 * how many candidate ports it may try.
 */
using System.Net;
using System.Net.Sockets;
using NorvoNo.Api;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Configuration;

namespace NorvoNo.Tests.Auth;

/// <summary>
/// Being in the same xUnit collection as BrowserSignInTests keeps the two from running in parallel,
/// since both listen on the candidate ports.
/// </summary>
[Collection("Sign-in listener ports")]
public class LoopbackCallbackServerTests
{
    [Fact]
    public async Task Stray_requests_get_a_bare_400_and_the_first_valid_redirect_ends_the_wait()
    {
        // Passing the number of candidates lets the factory try every candidate port.
        using var server = new LoopbackCallbackServerFactory().Start(OAuth2Constants.LoopbackCandidatePorts.Count);
        Assert.Contains(server.Port, OAuth2Constants.LoopbackCandidatePorts);
        Assert.Equal($"http://127.0.0.1:{server.Port}/callback", server.RedirectUri);
        // The wait starts before any request, with s1 as the expected state.
        var wait = server.WaitForCallbackAsync("s1", TimeSpan.FromSeconds(30));

        // With no proxy and no automatic redirects, requests go straight to the loopback port and
        // each response is seen exactly as sent.
        using var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false });
        var callback = server.RedirectUri;
        // In order: wrong state, wrong path, POST instead of GET, and no code.
        var strays = new[]
        {
            new HttpRequestMessage(HttpMethod.Get, $"{callback}?code=c0&state=other"),
            new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{server.Port}/favicon.ico?code=c0&state=s1"),
            new HttpRequestMessage(HttpMethod.Post, $"{callback}?code=c0&state=s1"),
            new HttpRequestMessage(HttpMethod.Get, $"{callback}?state=s1"),
        };
        foreach (var stray in strays)
        {
            using var answer = await http.SendAsync(stray);
            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.Equal("text/plain", answer.Content.Headers.ContentType?.MediaType);
            var body = await answer.Content.ReadAsStringAsync();
            // The 400 body must not echo the code or the state from the query.
            Assert.DoesNotContain("c0", body);
            Assert.DoesNotContain("other", body);
        }

        // None of the stray requests may have ended the wait.
        Assert.False(wait.IsCompleted);
        using (var valid = await http.GetAsync($"{callback}?code=c1&state=s1"))
        {
            Assert.Equal(HttpStatusCode.OK, valid.StatusCode);
            // The success page must not show the code either.
            Assert.DoesNotContain("c1", await valid.Content.ReadAsStringAsync());
        }

        Assert.Equal(new AuthorizationCallback("c1", "s1", null), await wait);

        // An OAuth2 error redirect ends the wait as well.
        using var denied = new LoopbackCallbackServerFactory().Start(OAuth2Constants.LoopbackCandidatePorts.Count);
        var deniedWait = denied.WaitForCallbackAsync("s2", TimeSpan.FromSeconds(30));
        // Only the side effect of the request matters, so the response is disposed without being
        // read.
        using (await http.GetAsync($"{denied.RedirectUri}?error=access_denied&state=s2"))
        {
        }

        Assert.Equal(new AuthorizationCallback(null, "s2", "access_denied"), await deniedWait);
    }

    [Fact]
    public async Task A_taken_port_moves_the_listener_to_the_next_candidate_and_no_free_candidate_is_an_error()
    {
        // Occupies the first candidate port.
        var first = OAuth2Constants.LoopbackCandidatePorts[0];
        using var occupant = new TcpListener(IPAddress.Loopback, first);
        try
        {
            occupant.Start();
        }
        catch (SocketException)
        {
            // Already taken by another process: the same situation.
        }

        var factory = new LoopbackCallbackServerFactory();
        // With one attempt only the taken first port is tried, so Start must throw.
        Assert.Throws<LoopbackListenerUnavailableException>(() => factory.Start(maxAttempts: 1));
        // With every candidate allowed, the listener must land on a different candidate.
        using var server = factory.Start(OAuth2Constants.LoopbackCandidatePorts.Count);
        Assert.NotEqual(first, server.Port);
        Assert.Contains(server.Port, OAuth2Constants.LoopbackCandidatePorts);

        // No request arrives within 200 ms, so the wait ends with a TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => server.WaitForCallbackAsync("s", TimeSpan.FromMilliseconds(200)));
    }
}
