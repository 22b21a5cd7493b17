/*
 * Gives each test its own temp folder holding a sync root and a SQLite state.db, with the store,
 * upload queue and config service resolved from a service collection, plus a fresh FakeEvmetoApi.
 * Folder and Doc build items stamped at T0, and Materialize and OnDisk link the recorded
 * placeholder creations to the disk. FakeEvmetoApi answers delta requests from a queue of pages
 * and upload requests from replaceable functions, and records what it was asked.
 */
using Microsoft.Extensions.DependencyInjection;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sync;
using NorvoNo.Storage;

namespace NorvoNo.Tests.Sync;

/// <summary>A temp sync root and a real state.db per test; items stamped at one fixed time.</summary>
public abstract class SyncTestBase : IAsyncLifetime
{
    /// <summary>
    /// A fixed instant, so timestamps derived from it are predictable, such as the conflict-name
    /// suffix expected in ConflictDetectorTests.
    /// </summary>
    protected static readonly DateTimeOffset T0 = new(2025, 5, 6, 7, 8, 9, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates a new test class instance for each test, so every test gets its own folder and
    /// database.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("norvono-sync-").FullName;
    private readonly ServiceProvider _sp;

    protected SyncTestBase()
    {
        Root = Directory.CreateDirectory(Path.Combine(_dir, "root")).FullName;
        _sp = new ServiceCollection().AddLogging().AddEvmetoLocalStore(Path.Combine(_dir, "state.db")).BuildServiceProvider();
        Store = _sp.GetRequiredService<ILocalStore>();
        Queue = _sp.GetRequiredService<IUploadQueue>();
        Config = _sp.GetRequiredService<IConfigService>();
    }

    protected string Root { get; }
    protected ILocalStore Store { get; }
    protected IUploadQueue Queue { get; }
    protected IConfigService Config { get; }
    protected FakeEvmetoApi Api { get; } = new();

    /// <summary>
    /// Folders have size 0, no hash and no content type.
    /// </summary>
    protected static Item Folder(string id, string? parent, string name, DateTimeOffset? deleted = null) =>
        new(id, "team", parent, name, true, 0, null, null, T0, T0, deleted);

    /// <summary>
    /// Each file's hash is "sha-" plus its id, which differs from any other value seeded in the
    /// store, such as "old".
    /// </summary>
    protected static Item Doc(string id, string? parent, string name, long size = 1, DateTimeOffset? deleted = null) =>
        new(id, "team", parent, name, false, size, "sha-" + id, "text/plain", T0, T0, deleted);

    /// <summary>Makes on disk what the recorded placeholder creations describe.</summary>
    protected static void Materialize(IEnumerable<(string ParentPath, IReadOnlyList<PlaceholderCreateInfo> Items)> created)
    {
        foreach (var (parent, items) in created)
            foreach (var ph in items)
            {
                // Uses the legalized WindowsName, so the disk matches what the engine recorded;
                // files are created empty.
                var path = Path.Combine(parent, ph.WindowsName);
                if (ph.IsDirectory) Directory.CreateDirectory(path);
                else File.WriteAllText(path, "");
            }
    }

    /// <summary>
    /// Path.Exists is true for both files and folders.
    /// </summary>
    protected bool OnDisk(params string[] parts) => Path.Exists(Path.Combine([Root, .. parts]));

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _sp.DisposeAsync();
        // Pooled SQLite connections can keep state.db open after the provider is disposed;
        // clearing the pools first lets the folder delete succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}

/// <summary>Serves queued delta pages and scripted upload answers; records what it was asked.</summary>
public sealed class FakeEvmetoApi : IEvmetoApi
{
    /// <summary>
    /// Each GetDeltaAsync dequeues one page; an empty queue throws InvalidOperationException, so a
    /// test has to queue one page per expected fetch.
    /// </summary>
    public Queue<DeltaResponse> Pages { get; } = new();
    /// <summary>
    /// The since value of every delta request, in call order.
    /// </summary>
    public List<DateTimeOffset?> Since { get; } = [];
    /// <summary>
    /// Upload requests and "delete &lt;id&gt;" strings, in call order.
    /// </summary>
    public List<object> Calls { get; } = [];
    /// <summary>
    /// Default scripted answers; tests can replace these functions to change what uploads and
    /// deletes return.
    /// </summary>
    public Func<UploadUrlRequest, UploadUrlResponse> UploadUrl { get; set; } = _ => new(false, null, "https://upload.test/put", "direct");
    public Func<ConfirmUploadRequest, string> Confirm { get; set; } = _ => "new-item";
    public Func<string, Task> OnDelete { get; set; } = _ => Task.CompletedTask;

    public Task<DeltaResponse> GetDeltaAsync(string teamId, DateTimeOffset? since, int limit = 500, CancellationToken ct = default)
    {
        Since.Add(since);
        return Task.FromResult(Pages.Dequeue());
    }

    public Task<UploadUrlResponse> RequestUploadUrlAsync(UploadUrlRequest req, CancellationToken ct = default)
    {
        Calls.Add(req);
        return Task.FromResult(UploadUrl(req));
    }

    public Task<string> ConfirmUploadAsync(ConfirmUploadRequest req, CancellationToken ct = default)
    {
        Calls.Add(req);
        return Task.FromResult(Confirm(req));
    }

    public Task DeleteItemAsync(string itemId, CancellationToken ct = default)
    {
        Calls.Add("delete " + itemId);
        return OnDelete(itemId);
    }

    /// <summary>
    /// The remaining members are not used by these tests and throw NotSupportedException.
    /// </summary>
    public Task<IReadOnlyList<Team>> GetTeamsAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Item>> GetTreeAsync(string parentId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ResolvedPath> ResolvePathAsync(string path, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> GetFileUrlAsync(string itemId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> ReplaceItemAsync(string itemId, ReplaceUploadRequest req, CancellationToken ct = default) => throw new NotSupportedException();
    public Task MoveItemAsync(string itemId, string targetFolderId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task PatchItemTitleAsync(string itemId, string newTitle, CancellationToken ct = default) => throw new NotSupportedException();
}
