using Microsoft.Extensions.Logging.Abstractions;
using NorvoNo.Core.Services;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Testing;
using NorvoNo.Tests.Sync;

namespace NorvoNo.Tests.Services;

public sealed class SyncEngineHostedServiceTests : SyncTestBase
{
    [Fact]
    public async Task A_team_mounted_after_start_syncs_on_restart_and_stop_disconnects_it_for_good()
    {
        var cld = new InMemoryCldApiClient();
        var engine = new SyncEngine(Api, Store, cld, new CallbackDispatcher(cld, NullLogger<CallbackDispatcher>.Instance),
            new PathItemIdMapper(), new SyncRootRegistry(), NullLogger<SyncEngine>.Instance);
        using var service = new SyncEngineHostedService(engine, NullLogger<SyncEngineHostedService>.Instance);

        await service.StartAsync(CancellationToken.None);
        // Waits for the startup pass. No root is stored yet, so nothing connects.
        await service.ExecuteTask!;
        Assert.Empty(cld.ConnectedKeys);

        // The root is stored after start, so only RestartAsync can pick it up.
        await Store.UpsertSyncRootAsync(new("team", "Team", Root, "root-id"));
        Api.Pages.Enqueue(new([Doc("f1", null, "a.txt")], T0, false));
        await service.RestartAsync();
        Assert.Single(cld.ConnectedKeys);
        Assert.Equal("a.txt", (await Store.GetFileStateAsync("f1"))!.WindowsName);

        await service.StopAsync(CancellationToken.None);
        Assert.Equal(cld.ConnectedKeys, cld.DisconnectedKeys);
        // After StopAsync, a restart is refused by cancellation and connects nothing more, as the
        // next line checks.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.RestartAsync());
        Assert.Single(cld.ConnectedKeys);
    }
}
