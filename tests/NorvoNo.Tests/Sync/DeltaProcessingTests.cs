/*
 * Exercises SyncEngine, NatsEventHandler and ReliableSyncCoordinator against the base class's real
 * store, an in-memory placeholder client and small local fakes. The delta tests queue pages on
 * FakeEvmetoApi and check the stored file states, cursors and the placeholder creations the client
 * recorded. Materialize turns those recorded creations into real files, so that later renames,
 * moves and deletes can be seen with OnDisk. The remaining tests check failure handling: a root
 * that cannot connect must dispose its HttpClient, and a failed placeholder creation or dehydrate
 * must leave the stored state unchanged.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Testing;

namespace NorvoNo.Tests.Sync;

public sealed class DeltaProcessingTests : SyncTestBase
{
    /// <summary>
    /// Records each placeholder creation, which the tests read and pass to Materialize.
    /// </summary>
    private readonly InMemoryCldApiClient _cld = new();
    /// <summary>
    /// Shared by the engine and the handler, so a root registered here is seen by both.
    /// </summary>
    private readonly SyncRootRegistry _registry = new();

    /// <summary>
    /// Built without a coordinator, unlike the engine in the first test.
    /// </summary>
    private SyncEngine Engine() => new(Api, Store, _cld, new CallbackDispatcher(_cld, NullLogger<CallbackDispatcher>.Instance),
        new PathItemIdMapper(), _registry, NullLogger<SyncEngine>.Instance);

    private NatsEventHandler Handler() =>
        new(Store, _cld, new PathItemIdMapper(), _registry, NullLogger<NatsEventHandler>.Instance);

    private SyncRootConfig RootConfig => new("team", "Team", Root, "root-id");

    [Fact]
    public async Task Start_syncs_pages_into_legal_unique_names_then_polls_and_syncs_now_from_the_stored_cursor()
    {
        // One cursor for each of the three queued pages.
        var (c1, c2, c3) = (T0.AddMinutes(1), T0.AddMinutes(2), T0.AddMinutes(3));
        // Case and character clashes on one level: "a:b.txt" becomes a_b.txt, and then "A_B.txt"
        // collides with it ignoring case, so it gets the " (1)" suffix.
        Api.Pages.Enqueue(new([Folder("d1", null, "Docs"), Folder("d2", "d1", "Sub"), Doc("f1", null, "a:b.txt"), Doc("f2", null, "A_B.txt")], c1, true));
        Api.Pages.Enqueue(new([Doc("f3", "d2", "CON.txt", size: 3)], c2, false));
        Api.Pages.Enqueue(new([Doc("f4", "d1", "late.txt")], c3, false));
        // StartAsync receives no config, so the team is found through the stored sync root.
        await Store.UpsertSyncRootAsync(RootConfig);
        // NoNats delivers no live events, so only delta pages feed the store.
        var coordinator = new ReliableSyncCoordinator(Api, new NoNats(), Handler(), Store, new ReliableSyncOptions(),
            NullLogger<ReliableSyncCoordinator>.Instance);
        var engine = new SyncEngine(Api, Store, _cld, new CallbackDispatcher(_cld, NullLogger<CallbackDispatcher>.Instance),
            new PathItemIdMapper(), _registry, NullLogger<SyncEngine>.Instance, coordinator);

        await engine.StartAsync();

        Assert.Equal("a_b.txt", (await Store.GetFileStateAsync("f1"))!.WindowsName);
        Assert.Equal("A_B (1).txt", (await Store.GetFileStateAsync("f2"))!.WindowsName);
        // "CON" is a reserved Windows device name, so an underscore is appended; the placeholder
        // is created under Docs\Sub with the legal name and size 3.
        Assert.Equal("Docs\\Sub\\CON_.txt", (await Store.GetFileStateAsync("f3"))!.RelativePath);
        Assert.Contains(_cld.CreatedPlaceholders, c => c.ParentPath == Path.Combine(Root, "Docs", "Sub")
            && c.Items.SequenceEqual([new PlaceholderCreateInfo("f3", "CON_.txt", 3, false, T0, T0)]));
        Assert.Equal("Docs\\late.txt", (await Store.GetFileStateAsync("f4"))!.RelativePath);
        // The first fetch passes no cursor and each later one passes the cursor of the page before
        // it; the third page's c3 becomes the stored cursor.
        Assert.Equal([null, c1, c2], Api.Since);
        Assert.Equal(c3, await Store.GetSyncCursorAsync("team"));

        Api.Pages.Enqueue(new([], null, false));
        await engine.SyncNowAsync();
        // SyncNowAsync resumes from the stored c3 rather than starting over.
        Assert.Equal(c3, Api.Since[3]);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Delta_applies_deletes_before_creates_then_renames_moves_and_nested_deletes_on_disk()
    {
        Api.Pages.Enqueue(new([Folder("d1", null, "Docs"), Doc("f1", null, "x.txt"), Doc("f2", null, "r.txt"),
            Doc("f3", null, "m.txt"), Doc("f4", "d1", "n.txt"), Folder("d2", null, "Old"), Doc("f6", "d2", "o.txt")], T0, false));
        var engine = Engine();
        await engine.InitialSyncAsync(RootConfig);
        // Makes the placeholders real files and folders so the delta's renames, moves and deletes
        // have something to act on.
        Materialize(_cld.CreatedPlaceholders);

        // The page lists f7 before its folder d3, and the delete of x.txt after the new X.txt.
        // Because f1 is deleted first, f5 keeps X.txt with no " (1)" suffix, and f7 still lands
        // under New.
        Api.Pages.Enqueue(new([Doc("f7", "d3", "c.txt"), Folder("d3", null, "New"), Doc("f5", null, "X.txt"),
            Doc("f1", null, "x.txt", deleted: T0), Doc("f2", null, "s.txt"), Doc("f3", "d1", "m.txt"), Doc("f4", "d1", "n.txt", deleted: T0),
            Folder("d2", null, "Old", deleted: T0), Doc("f6", "d2", "o.txt", deleted: T0)], T0.AddMinutes(1), false));
        await engine.DeltaSyncAsync(RootConfig, T0);

        Assert.Equal("X.txt", (await Store.GetFileStateAsync("f5"))!.WindowsName);
        Assert.Null(await Store.GetFileStateAsync("f1"));
        Assert.Equal("s.txt", (await Store.GetFileStateAsync("f2"))!.RelativePath);
        Assert.True(OnDisk("s.txt") && !OnDisk("r.txt"));
        Assert.Equal("Docs\\m.txt", (await Store.GetFileStateAsync("f3"))!.RelativePath);
        Assert.True(OnDisk("Docs", "m.txt") && !OnDisk("m.txt"));
        Assert.Null(await Store.GetFileStateAsync("f4"));
        Assert.False(OnDisk("Docs", "n.txt"));
        // Deleting folder d2 removes it from both store and disk, together with its child o.txt.
        Assert.True(await Store.GetFileStateAsync("d2") is null && !OnDisk("Old"));
        Assert.Equal("New\\c.txt", (await Store.GetFileStateAsync("f7"))!.RelativePath);
        Assert.Equal(T0.AddMinutes(1), await Store.GetSyncCursorAsync("team"));
    }

    [Fact]
    public async Task A_team_whose_root_fails_to_connect_releases_its_storage_client()
    {
        // The test owns this client; after StartAsync, setting Timeout throws
        // ObjectDisposedException only if the engine disposed it when the root failed to connect.
        using var client = new HttpClient();
        await Store.UpsertSyncRootAsync(RootConfig);
        var cld = new FailingCld();
        await new SyncEngine(Api, Store, cld, new CallbackDispatcher(cld, NullLogger<CallbackDispatcher>.Instance), new PathItemIdMapper(),
            _registry, NullLogger<SyncEngine>.Instance, httpClientFactory: new OneClient(client)).StartAsync();

        Assert.Throws<ObjectDisposedException>(() => client.Timeout = TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task Stopping_or_restarting_one_team_leaves_the_other_teams_subscription_running()
    {
        // One empty page is queued for each of the three team starts.
        for (var i = 0; i < 3; i++) Api.Pages.Enqueue(new([], T0, false));
        var nats = new NoNats();
        var coordinator = new ReliableSyncCoordinator(Api, nats, Handler(), Store, new ReliableSyncOptions(),
            NullLogger<ReliableSyncCoordinator>.Instance);

        // Tokens are recorded in start order: a, b, then a again. Restarting a cancels its first
        // token, stopping a cancels the second, and b is never touched, giving true, false, true.
        await coordinator.StartTeamAsync("a");
        await coordinator.StartTeamAsync("b");
        await coordinator.StartTeamAsync("a");
        await coordinator.StopTeamAsync("a");

        Assert.Equal([true, false, true], nats.Tokens.Select(t => t.IsCancellationRequested));
        // No team stop reached the subscriber's StopAsync; each team was stopped through its token
        // instead.
        Assert.Equal(0, nats.Stops);
        await coordinator.StopAllAsync();
    }

    [Fact]
    public async Task Live_events_create_nested_placeholders_and_bring_renames_moves_and_deletes_to_disk()
    {
        // The handler finds the team's local root through the registry.
        _registry.Register("team", Root);
        var handler = Handler();
        Task Send(string type, Item item) => handler.HandleAsync("team", new NatsItemEvent(type, item, T0));
        // Parents are sent before children, so the last creation lands in Docs\Sub.
        foreach (var item in new[] { Folder("d1", null, "Docs"), Folder("d2", "d1", "Sub"), Doc("f1", null, "r.txt"), Doc("f2", null, "m.txt"), Doc("f3", "d2", "n.txt") })
            await Send("INSERT", item);
        Assert.Equal(Path.Combine(Root, "Docs", "Sub"), _cld.CreatedPlaceholders[^1].ParentPath);
        Materialize(_cld.CreatedPlaceholders);

        // An UPDATE with a new name renames the file, one with a new parent moves it, and a DELETE
        // removes it from disk and store.
        await Send("UPDATE", Doc("f1", null, "s.txt"));
        await Send("UPDATE", Doc("f2", "d2", "m.txt"));
        await Send("DELETE", Doc("f3", "d2", "n.txt"));

        Assert.True(OnDisk("s.txt") && !OnDisk("r.txt"));
        Assert.Equal("s.txt", (await Store.GetFileStateAsync("f1"))!.WindowsName);
        Assert.True(OnDisk("Docs", "Sub", "m.txt") && !OnDisk("m.txt"));
        // Matches the state into a (parent, path) tuple, or default if it is missing, so a missing
        // state fails the equality.
        Assert.Equal(("d2", "Docs\\Sub\\m.txt"), await Store.GetFileStateAsync("f2") is { } f2 ? (f2.ParentId, f2.RelativePath) : default);
        Assert.False(OnDisk("Docs", "Sub", "n.txt"));
        Assert.Null(await Store.GetFileStateAsync("f3"));
    }

    [Fact]
    public async Task Live_events_whose_placeholder_or_dehydrate_fails_leave_the_store_to_try_again()
    {
        _registry.Register("team", Root);
        var cld = new FailingCld();
        var handler = new NatsEventHandler(Store, cld, new PathItemIdMapper(), _registry, NullLogger<NatsEventHandler>.Instance);
        // f1 starts hydrated with server hash "old"; Doc gives the incoming f1 the hash "sha-f1",
        // so the UPDATE sees changed content.
        await Store.UpsertFileStateAsync(new LocalFileState("f1", "team", null, "h.txt", "h.txt", "h.txt", false, 1, "old", "old",
            HydrationState.Hydrated, T0, T0, T0));

        await handler.HandleAsync("team", new NatsItemEvent("INSERT", Doc("f2", null, "n.txt"), T0));
        await handler.HandleAsync("team", new NatsItemEvent("UPDATE", Doc("f1", null, "h.txt"), T0));

        // The failed placeholder creation left no state for f2, so a later event can create it
        // again.
        Assert.Null(await Store.GetFileStateAsync("f2"));
        // The failed dehydrate left f1's old hash and Hydrated state in place.
        Assert.Equal(("old", HydrationState.Hydrated), await Store.GetFileStateAsync("f1") is { } f1
            ? (f1.LastKnownServerSha256, f1.LocalHydrationState) : default);
    }

    private sealed class NoNats : INatsSubscriber
    {
        /// <summary>
        /// Each StartAsync adds its cancellation token, and Stops counts calls to StopAsync, so the
        /// tests can see which team subscriptions were cancelled.
        /// </summary>
        public List<CancellationToken> Tokens { get; } = [];
        public int Stops { get; private set; }
        public Task StartAsync(string teamId, Func<NatsItemEvent, CancellationToken, Task> handler, CancellationToken ct = default)
        {
            Tokens.Add(ct);
            return Task.CompletedTask;
        }
        public Task StopAsync(CancellationToken ct = default)
        {
            Stops++;
            return Task.CompletedTask;
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class OneClient(HttpClient client) : IHttpClientFactory
    {
        /// <summary>
        /// Hands back the test's own client for every name, so the test can check afterwards
        /// whether it was disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => client;
    }

    /// <summary>Fails to connect, create placeholders and dehydrate, as a root gone from disk would.</summary>
    private sealed class FailingCld : ICldApiClient
    {
        /// <summary>
        /// The three members a missing root would hit throw IOException; every other member throws
        /// NotSupportedException.
        /// </summary>
        public Task<ulong> ConnectSyncRootAsync(string localPath, CfCallbackHandler callbackHandler, CancellationToken ct = default) => throw new IOException("gone");
        public Task CreatePlaceholdersAsync(string parentPath, IReadOnlyList<PlaceholderCreateInfo> placeholders, CancellationToken ct = default) => throw new IOException("gone");
        public Task DehydratePlaceholderAsync(string filePath, CancellationToken ct = default) => throw new IOException("gone");
        public Task DisconnectSyncRootAsync(ulong connectionKey, CancellationToken ct = default) => throw new NotSupportedException();
        public Task HydratePlaceholderAsync(string filePath, CancellationToken ct = default) => throw new NotSupportedException();
        public Task AcknowledgePendingAsync(CfCallbackInfo info) => throw new NotSupportedException();
        public Task CompleteRequestAsync(CfCallbackInfo info, int hresult) => throw new NotSupportedException();
        public Task TransferDataAsync(CfCallbackInfo info, ReadOnlyMemory<byte> data, long offset, CancellationToken ct = default) => throw new NotSupportedException();
        public Task TransferDataErrorAsync(CfCallbackInfo info, int ntStatus, CancellationToken ct = default) => throw new NotSupportedException();
        public Task ReportProgressAsync(CfCallbackInfo info, long totalSize, long completedSize, CancellationToken ct = default) => throw new NotSupportedException();
        public Task AckDehydrateAsync(CfCallbackInfo info, int completionStatus, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SetPinStateAsync(string filePath, PlaceholderPinState pinState, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
