using Microsoft.Extensions.DependencyInjection;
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
    /// <summary>
    /// The PATH at construction time, restored in Dispose. xUnit creates a new instance for each
    /// test, so the change lasts for one test.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public BrowserSignInTests(StandInServers servers)
    {
        _servers = servers;
        // Walks up from the test output folder until it finds a folder that contains
        // stubs/bin/xdg-open.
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
        // Caps the whole sign-in at 60 seconds so a stuck flow fails instead of hanging.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        var exit = await new BrowserLoginCliOperations(sp.GetRequiredService<IOnboardingService>(), stdout, stderr).LoginAsync(cts.Token);

        // The captured output becomes the failure message, so a failed sign-in shows what was
        // printed.
        Assert.True(exit == BrowserLoginCliOperations.ExitSuccess, stdout + "\n" + stderr);
        Assert.Contains($"{_servers.ApiBaseUrl}/oauth/authorize?", stdout.ToString());
        Assert.Contains("Login successful. 2 team(s) available:", stdout.ToString());
        Assert.Contains(StandInServers.SharedTeamName, stdout.ToString());
        var stored = await AuthCredentialSlots.ReadAsync(store, default);
        Assert.False(string.IsNullOrEmpty(stored.AccessToken));
        Assert.True(stored.HasRefreshToken);
        // The stored expiry must fall within 55 to 61 minutes from now.
        Assert.InRange(stored.AccessTokenExpiresAt!.Value, DateTimeOffset.UtcNow.AddMinutes(55), DateTimeOffset.UtcNow.AddMinutes(61));
    }
}
