using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorvoNo.Api;
using NorvoNo.Api.Auth;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Onboarding;
using NorvoNo.Core.Testing;
using NorvoNo.Storage;
using NorvoNo.Tests.Support;

namespace NorvoNo.Tests.Auth;

/// <summary>
/// Sign-in through the browser against the stand-in server, with the stand-in browser
/// (stubs/bin/xdg-open) first on PATH.
/// </summary>
[Collection("Sign-in listener ports")]
public sealed class BrowserSignInTests : IClassFixture<StandInServers>, IDisposable
{
    private readonly StandInServers _servers;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public BrowserSignInTests(StandInServers servers)
    {
        _servers = servers;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "xdg-open")))
        {
            dir = dir.Parent;
        }

        Assert.NotNull(dir);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs", "bin") + Path.PathSeparator + _path);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    [Fact]
    public async Task Login_through_the_browser_stores_the_tokens_and_lists_the_teams()
    {
        var store = new InMemoryCredentialStore();
        await using var sp = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ICredentialStore>(store)
            .AddEvmetoLocalStore(Path.Combine(_servers.TempDir, "login.db"))
            .AddSingleton<ISyncRootRegistrar>(new FakeSyncRootRegistrar())
            .AddEvmetoApiClient(o => { o.BaseUrl = _servers.ApiBaseUrl; o.TimeoutSeconds = 30; })
            .AddEvmetoBrowserLogin(o => o.BaseUrl = _servers.ApiBaseUrl)
            .AddSingleton<IOnboardingService, OnboardingService>()
            .BuildServiceProvider();
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        var exit = await new BrowserLoginCliOperations(sp.GetRequiredService<IOnboardingService>(), stdout, stderr).LoginAsync(cts.Token);

        Assert.True(exit == BrowserLoginCliOperations.ExitSuccess, stdout + "\n" + stderr);
        Assert.Contains($"{_servers.ApiBaseUrl}/oauth/authorize?", stdout.ToString());
        Assert.Contains("Login successful. 2 team(s) available:", stdout.ToString());
        Assert.Contains(StandInServers.SharedTeamName, stdout.ToString());
        var stored = await AuthCredentialSlots.ReadAsync(store, default);
        Assert.False(string.IsNullOrEmpty(stored.AccessToken));
        Assert.True(stored.HasRefreshToken);
        Assert.InRange(stored.AccessTokenExpiresAt!.Value, DateTimeOffset.UtcNow.AddMinutes(55), DateTimeOffset.UtcNow.AddMinutes(61));
    }

    [Fact]
    public async Task Refresh_against_the_server_rotates_the_pair_and_the_spent_refresh_token_is_invalid_grant()
    {
        var options = Options.Create(new BrowserLoginOptions { BaseUrl = _servers.ApiBaseUrl });
        var tokenClient = new OAuth2TokenClient(new HttpClient(), options, NullLogger<OAuth2TokenClient>.Instance);
        var signIn = new BrowserLoginService(
            new LoopbackCallbackServerFactory(), new ShellBrowserLauncher(), tokenClient, options, NullLogger<BrowserLoginService>.Instance);
        var first = await signIn.AuthenticateAsync(ct: new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

        // The provider refreshes the token that is about to expire and stores the rotated pair.
        var store = new InMemoryCredentialStore();
        await AuthCredentialSlots.WriteAsync(store, new AuthCredentialSnapshot(first.AccessToken, first.RefreshToken, DateTimeOffset.UtcNow.AddMinutes(1)), default);
        var provider = new AccessTokenProvider(store, () => tokenClient, NullLogger<AccessTokenProvider>.Instance);
        var renewed = await provider.GetAccessTokenAsync();
        var stored = await AuthCredentialSlots.ReadAsync(store, default);
        Assert.NotEqual(first.AccessToken, renewed);
        Assert.NotEqual(first.RefreshToken, stored.RefreshToken);
        Assert.Equal(2, (await _servers.CreateApi(renewed).GetTeamsAsync()).Count);

        var spent = await Assert.ThrowsAsync<BrowserLoginException>(() => tokenClient.RefreshAsync(first.RefreshToken!));
        Assert.Equal((BrowserLoginFailure.TokenExchangeFailed, 400, "invalid_grant"), (spent.Reason, spent.StatusCode, spent.OAuthError));
    }
}
