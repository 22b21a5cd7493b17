using Microsoft.Extensions.DependencyInjection;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sync;
using NorvoNo.Storage;

namespace NorvoNo.Tests.Storage;

/// <summary>Each test gets a fresh state.db in its own temp folder, resolved as the hosts resolve it.</summary>
public sealed class StorageTests : IAsyncLifetime
{
    /// <summary>
    /// Unique per test, since xUnit creates a new class instance for every test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("norvono-storage-").FullName;
    private readonly List<ServiceProvider> _providers = [];

    private string DbPath => Path.Combine(_dir, "state.db");

    private ServiceProvider Open()
    {
        // ValidateOnBuild makes a registration with a missing dependency fail here rather than at
        // first resolve.
        var sp = new ServiceCollection()
            .AddLogging()
            .AddEvmetoLocalStore(DbPath)
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        // Kept so DisposeAsync also releases the second providers opened on the same file.
        _providers.Add(sp);
        return sp;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var sp in _providers) await sp.DisposeAsync();
        // Pooled SQLite connections can keep state.db open after the providers are gone. Clearing
        // the pools first lets the folder be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Sync_roots_upsert_list_remove_and_keep_their_clsid()
    {
        var store = Open().GetRequiredService<ILocalStore>();
        // A non-UTC offset plus sub-second ticks checks that the cursor survives storage to the
        // tick, not just to the second.
        var cursor = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.FromHours(2)).AddTicks(1234567);
        await store.UpsertSyncRootAsync(new SyncRootConfig("t2", "Zeta", "/z", "id2"));
        await store.UpsertSyncRootAsync(new SyncRootConfig("t1", "Alpha", "/a", "id1"));
        // Set before the later upsert, which carries no clsid. The expected list shows the clsid
        // is kept.
        await store.SetNamespaceClsidAsync("t1", "{CLSID-1}");
        await store.UpsertSyncRootAsync(new SyncRootConfig("t1", "Alpha", "/a2", "id1", cursor, Enabled: false));

        var roots = await store.GetSyncRootsAsync();
        // t1 comes before t2 although t2 was stored first.
        Assert.Equal(
            [new SyncRootConfig("t1", "Alpha", "/a2", "id1", cursor, false, "{CLSID-1}"), new SyncRootConfig("t2", "Zeta", "/z", "id2")],
            roots);
        Assert.Equal(cursor.UtcTicks, roots[0].LastSyncCursor!.Value.UtcTicks);

        await store.RemoveSyncRootAsync("t1");
        Assert.Equal(["t2"], (await store.GetSyncRootsAsync()).Select(r => r.TeamId));
    }

    [Fact]
    public async Task File_states_list_children_of_the_root_and_of_a_folder()
    {
        var store = Open().GetRequiredService<ILocalStore>();
        var t = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
        LocalFileState Item(string id, string? parent, string name, bool dir, HydrationState h = HydrationState.Placeholder) =>
            new(id, "team", parent, name, name, name, dir, dir ? 0 : 10, null, null, h, t, t, t);

        await store.UpsertFileStateAsync(Item("f1", null, "b.txt", false));
        await store.UpsertFileStateAsync(Item("d1", null, "z-folder", true));
        await store.UpsertFileStateAsync(Item("f0", null, "a.txt", false, HydrationState.Hydrated));
        await store.UpsertFileStateAsync(Item("c1", "d1", "inner.txt", false, HydrationState.Dirty));
        // Upserting f1 again replaces its row rather than adding a second one.
        await store.UpsertFileStateAsync(Item("f1", null, "b.txt", false) with { LastKnownServerSha256 = "abc", Size = 42 });

        // Only items with no parent are listed; c1 under d1 is not.
        var root = await store.ListChildrenAsync("team", null);
        Assert.Equal(["d1", "f0", "f1"], root.Select(s => s.ItemId));
        Assert.Equal(Item("f1", null, "b.txt", false) with { LastKnownServerSha256 = "abc", Size = 42 }, root[2]);
        Assert.Equal(HydrationState.Hydrated, root[1].LocalHydrationState);
        Assert.Equal([Item("c1", "d1", "inner.txt", false, HydrationState.Dirty)], await store.ListChildrenAsync("team", "d1"));
        Assert.Empty(await store.ListChildrenAsync("other", null));

        // Deleting f1 leaves the unrelated c1 untouched.
        await store.DeleteFileStateAsync("f1");
        Assert.Null(await store.GetFileStateAsync("f1"));
        Assert.Equal("c1", (await store.GetFileStateAsync("c1"))!.ItemId);
    }

    [Fact]
    public async Task Upload_queue_orders_retries_up_to_the_limit_and_counts_today()
    {
        var queue = Open().GetRequiredService<IUploadQueue>();
        // Id 0 and the empty name and content type are filled by the queue. The dequeued job gets
        // "one.txt" from the path and application/octet-stream.
        UploadJob Job(string path, long size) => new(0, null, "team", null, path, "", "", null, size,
            UploadJobState.Pending, 0, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        var first = await queue.EnqueueAsync(Job("/r/one.txt", 100));
        var second = await queue.EnqueueAsync(Job("/r/two.bin", 7));

        var next = (await queue.DequeueNextAsync())!;
        Assert.Equal((first, null, null, "one.txt", "application/octet-stream"),
            (next.Id, next.ItemId, next.ComputedSha256, next.OriginalName, next.ContentType));

        // A failure puts the job back to Pending with Attempts 1 and the error text, so it is
        // dequeued again ahead of second.
        await queue.MarkFailedAsync(first, "boom");
        next = (await queue.DequeueNextAsync())!;
        Assert.Equal((first, UploadJobState.Pending, 1, "boom"), (next.Id, next.State, next.Attempts, next.LastError));

        // This brings attempts up to MaxRetryAttempts. At the limit the job turns Failed and is no
        // longer handed out.
        for (var i = 1; i < queue.MaxRetryAttempts; i++) await queue.MarkFailedAsync(first, "boom");
        var failed = Assert.Single(await queue.GetRecentFailedAsync());
        Assert.Equal((first, UploadJobState.Failed, queue.MaxRetryAttempts), (failed.Id, failed.State, failed.Attempts));
        Assert.Equal(second, (await queue.DequeueNextAsync())!.Id);

        await queue.MarkInProgressAsync(second);
        // A job marked in progress is not handed out again.
        Assert.Null(await queue.DequeueNextAsync());
        await queue.MarkDoneAsync(second);
        Assert.Equal(1, await queue.GetDoneTodayCountAsync());
        // 7 is second's size. The failed 100-byte job is not counted.
        Assert.Equal(7, await queue.GetBytesTransferredTodayAsync());
        // The failed job is still listed here; the done one is not.
        Assert.Equal([first], (await queue.GetPendingAsync()).Select(j => j.Id));
    }

    [Fact]
    public async Task Config_first_read_is_stored_stable_across_runs_and_saves_read_back()
    {
        var config = Open().GetRequiredService<IConfigService>();
        Assert.False(await config.IsInitializedAsync());
        // The first read creates and stores the defaults.
        var created = await config.GetConfigAsync();
        Assert.True(await config.IsInitializedAsync());

        // A new provider on the same file stands in for a later run.
        var nextRun = Open().GetRequiredService<IConfigService>();
        Assert.Equal(created, await nextRun.GetConfigAsync());

        var changed = created with { SyncManuallyPaused = true, MaxConcurrentUploads = 7 };
        await nextRun.SaveConfigAsync(changed);
        // Saved through one service and read through the other, so a value cached by the first
        // would fail here.
        Assert.Equal(changed, await config.GetConfigAsync());

        // The window position shares the table under its own key and leaves the config alone.
        await Open().GetRequiredService<IWindowPositionStore>().SaveAsync(1.5, 2.5);
        Assert.Equal(changed, await config.GetConfigAsync());
    }
}
