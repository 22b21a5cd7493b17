using System.Collections.Concurrent;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Telemetry;
using Microsoft.Extensions.Logging;
#pragma warning disable CA2254

namespace NorvoNo.Core.Sync;

/// <summary>
/// Orchestrates Cloud Files API synchronisation between NorvoNo servers and the local file system.
/// Manages per-team sync root connections, initial full sync, and incremental delta sync.
/// </summary>
public sealed class SyncEngine : IAsyncDisposable
{
    private readonly IEvmetoApi _api;
    private readonly ILocalStore _store;
    private readonly ICldApiClient _cldApi;
    private readonly CallbackDispatcher _dispatcher;
    private readonly PathItemIdMapper _mapper;
    private readonly SyncRootRegistry _syncRootRegistry;
    private readonly ReliableSyncCoordinator? _coordinator;
    private readonly IHttpClientFactory? _httpClientFactory;
    private readonly IPlaceholderConverter? _placeholderConverter;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly IUploadQueue? _uploadQueue;
    private readonly ILogger<SyncEngine> _logger;

    // teamId → connection handle
    private readonly ConcurrentDictionary<string, ulong> _teamConnectionKeys = new();

    // teamId → SyncContext captured at Start time
    private readonly ConcurrentDictionary<string, TeamSyncContext> _teamContexts = new();

    public SyncEngine(
        IEvmetoApi api,
        ILocalStore store,
        ICldApiClient cldApi,
        CallbackDispatcher dispatcher,
        PathItemIdMapper mapper,
        SyncRootRegistry syncRootRegistry,
        ILogger<SyncEngine> logger,
        ReliableSyncCoordinator? coordinator = null,
        IHttpClientFactory? httpClientFactory = null,
        IPlaceholderConverter? placeholderConverter = null,
        ILoggerFactory? loggerFactory = null,
        IUploadQueue? uploadQueue = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _cldApi = cldApi ?? throw new ArgumentNullException(nameof(cldApi));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _syncRootRegistry = syncRootRegistry ?? throw new ArgumentNullException(nameof(syncRootRegistry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _coordinator = coordinator;
        _httpClientFactory = httpClientFactory;
        _placeholderConverter = placeholderConverter;
        _loggerFactory = loggerFactory;
        _uploadQueue = uploadQueue;
    }

    /// <summary>
    /// Starts sync for all configured team roots.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // The store is read again by the registry initialiser below, so roots added between the
        // two reads may be registered but not started here.
        var syncRoots = await _store.GetSyncRootsAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("SyncEngine starting with {Count} mounted team(s)", syncRoots.Count);

        // Initialise registry from store data so path lookups work before connections are established
        await _syncRootRegistry.InitializeFromStoreAsync(_store, ct).ConfigureAwait(false);

        // Teams are started one after another; a failure is logged and skipped so one bad root
        // never stops the others from connecting.
        foreach (var root in syncRoots)
        {
            try
            {
                await StartTeamAsync(root, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start sync for team {TeamId}", root.TeamId);
            }
        }
    }

    /// <summary>
    /// Order matters: the context is registered with the dispatcher before any sync runs, because
    /// creating placeholders can raise callbacks that must route to this team.
    /// </summary>
    private async Task StartTeamAsync(SyncRootConfig root, CancellationToken ct)
    {
        _logger.LogInformation("Starting sync for team {TeamId} at {PathHash}",
            root.TeamId, TelemetryPii.SanitizePath(root.LocalPath));

        // Register path in the shared registry
        _syncRootRegistry.Register(root.TeamId, root.LocalPath);

        // Create an HttpClient for storage downloads/uploads
        var httpClient = _httpClientFactory != null
            ? _httpClientFactory.CreateClient("storage-transfer")
            : new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        // Create per-team NewFileWatcher for drag-drop / save-as detection
        NewFileWatcher? newFileWatcher = null;
        // The watcher needs both the converter and the upload queue; with either missing, the team
        // syncs without new-file detection.
        if (_placeholderConverter != null && _uploadQueue != null)
        {
            newFileWatcher = new NewFileWatcher(
                root.TeamId,
                root.LocalPath,
                _placeholderConverter,
                _uploadQueue,
                _store,
                _loggerFactory?.CreateLogger<NewFileWatcher>() ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<NewFileWatcher>.Instance);
            newFileWatcher.Start();
        }

        // The last argument is passed as null, so the context starts without that collaborator.
        var context = new TeamSyncContext(
            root.TeamId, root.LocalPath,
            _api, _store, _mapper, httpClient,
            newFileWatcher,
            null);

        // Create callback handler that routes to the shared dispatcher
        var callbackHandler = new CfCallbackHandler((info, parameters) =>
        {
            _dispatcher.OnCallback(info, parameters);
        });

        // No ConfigureAwait here, unlike the other awaits, so the continuation may resume on the
        // captured context. A failed connect disposes the context, which owns the watcher and the
        // client.
        ulong connectionKey;
        try { connectionKey = await _cldApi.ConnectSyncRootAsync(root.LocalPath, callbackHandler, ct); }
        catch { await context.DisposeAsync(); throw; }

        // Register context in dispatcher so it can route callbacks to this team
        _dispatcher.RegisterTeamContext(connectionKey, context);

        // A restart of the same team overwrites the earlier key and context without disconnecting
        // or disposing them.
        _teamConnectionKeys[root.TeamId] = connectionKey;
        _teamContexts[root.TeamId] = context;

        // If the reliable coordinator is available, use it for sync lifecycle, after the initial
        // sync of a team that has never completed one
        if (_coordinator != null)
        {
            if (await _store.GetSyncCursorAsync(root.TeamId, ct).ConfigureAwait(false) is null)
                await InitialSyncAsync(root, ct).ConfigureAwait(false);
            await _coordinator.StartTeamAsync(root.TeamId, ct).ConfigureAwait(false);
        }
        else
        {
            // A missing cursor means the team has never completed a sync, so everything is
            // fetched; otherwise only changes since the cursor.
            var cursor = await _store.GetSyncCursorAsync(root.TeamId, ct).ConfigureAwait(false);
            if (cursor is null)
            {
                await InitialSyncAsync(root, ct).ConfigureAwait(false);
            }
            else
            {
                await DeltaSyncAsync(root, cursor.Value, ct).ConfigureAwait(false);
            }
        }

        _logger.LogInformation("Team {TeamId} connected with connectionHandle {ConnectionHandle}",
            root.TeamId, connectionKey);
    }

    /// <summary>
    /// Performs a full initial sync by paginating through all items with no since-cursor.
    /// Populates the local file state store and creates placeholders in the sync root.
    /// </summary>
    public async Task InitialSyncAsync(SyncRootConfig root, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(root);

        _logger.LogInformation("Initial sync starting for team {TeamId}", root.TeamId);

        int totalItems = 0;
        DateTimeOffset? cursor = null;
        int pageNumber = 0;

        // Pages are applied as they arrive; if a later page fails, earlier pages stay applied but
        // no cursor is stored, so the next start repeats the full sync.
        while (true)
        {
            var delta = await _api.GetDeltaAsync(root.TeamId, cursor, limit: 500, ct).ConfigureAwait(false);
            pageNumber++;

            _logger.LogDebug("Initial sync page {Page}: {Count} items, hasMore={HasMore}",
                pageNumber, delta.Entries.Count, delta.HasMore);

            await ProcessDeltaEntriesAsync(root, delta.Entries, ct).ConfigureAwait(false);
            totalItems += delta.Entries.Count;

            // The cursor is written only after the last page, so an interrupted run never records
            // partial progress.
            if (!delta.HasMore)
            {
                // Store the final cursor
                if (delta.NextCursor.HasValue)
                    await _store.SetSyncCursorAsync(root.TeamId, delta.NextCursor.Value, ct).ConfigureAwait(false);
                else
                    await _store.SetSyncCursorAsync(root.TeamId, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
                break;
            }

            // If the server reports more pages but no cursor, the next request goes out with a
            // null cursor and starts from the beginning.
            cursor = delta.NextCursor;
        }

        _logger.LogInformation("Initial sync complete for team {TeamId}: {Total} items in {Pages} pages",
            root.TeamId, totalItems, pageNumber);
    }

    /// <summary>
    /// Fetches incremental changes since the given cursor and applies them to the local cache.
    /// </summary>
    public async Task DeltaSyncAsync(SyncRootConfig root, DateTimeOffset since, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(root);

        _logger.LogInformation("Delta sync starting for team {TeamId} since {Since}", root.TeamId, since);

        int totalChanged = 0;
        DateTimeOffset? cursor = since;

        while (true)
        {
            var delta = await _api.GetDeltaAsync(root.TeamId, cursor, limit: 500, ct).ConfigureAwait(false);

            await ProcessDeltaEntriesAsync(root, delta.Entries, ct).ConfigureAwait(false);
            totalChanged += delta.Entries.Count;

            if (!delta.HasMore)
            {
                // The server cursor becomes the next starting point; the local clock only stands
                // in when the server sends none.
                await _store.SetSyncCursorAsync(root.TeamId, delta.NextCursor ?? DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
                break;
            }

            cursor = delta.NextCursor;
        }

        _logger.LogInformation("Delta sync complete for team {TeamId}: {Count} changes applied", root.TeamId, totalChanged);
    }

    /// <summary>
    /// Processes a batch of delta entries: deletes removed items and upserts/creates new ones.
    /// </summary>
    private async Task ProcessDeltaEntriesAsync(SyncRootConfig root, IReadOnlyList<Item> entries, CancellationToken ct)
    {
        // Deletes run before upserts so a name freed by a deleted item can be reused by an
        // incoming one in the same batch; files before folders, so a folder is empty by its turn.
        var deletedItems = entries.Where(e => e.IsDeleted).OrderBy(e => e.IsDirectory).ToList();
        var activeItems = entries.Where(e => !e.IsDeleted).ToList();

        // ---- Handle deleted items ----
        foreach (var item in deletedItems)
        {
            var existing = await _store.GetFileStateAsync(item.Id, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                // Delete the placeholder from the local file system
                var itemPath = SyncPathHelper.ToLocalPath(root.LocalPath, existing.RelativePath);
                // Non-recursive delete throws on a non-empty folder; that is logged, and the folder
                // and its local content stay on disk.
                try
                {
                    if (item.IsDirectory)
                    {
                        if (Directory.Exists(itemPath))
                            Directory.Delete(itemPath, recursive: false);
                    }
                    else
                    {
                        if (File.Exists(itemPath))
                            File.Delete(itemPath);
                    }
                }
                catch (IOException ex)
                {
                    _logger.LogWarning(ex, "Failed to remove local entry of deleted item {ItemId}", item.Id);
                }

                // The store entry is removed even when the file was already gone from disk.
                await _store.DeleteFileStateAsync(item.Id, ct).ConfigureAwait(false);
            }
        }

        // ---- Handle new/updated active items ----
        if (activeItems.Count == 0) return;

        // Group by parentId so we can batch-create under a single sync root call; a group comes
        // after the group of its parent folder when that folder is in this batch too.
        var parentInBatch = activeItems.DistinctBy(i => i.Id).ToDictionary(i => i.Id, i => i.ParentId);
        int Depth(string? id) => id is not null && parentInBatch.TryGetValue(id, out var parent) ? 1 + Depth(parent) : 0;
        var byParent = activeItems.GroupBy(i => i.ParentId).OrderBy(g => Depth(g.Key)).ToList();

        // A child whose parent arrives in a later page gets no path and is skipped.
        foreach (var group in byParent)
        {
            // Determine the local path for this parent folder
            // Top-level items (parentId == null) go directly in the sync root
            string? parentPath = group.Key is null
                ? root.LocalPath
                : await BuildLocalPathAsync(root.LocalPath, group.Key, ct).ConfigureAwait(false);

            // A parent unknown to the store means its items are dropped silently for this batch.
            if (parentPath is null) continue;

            // Gather existing file states under this parent for collision detection
            var existingStates = await _store.ListChildrenAsync(root.TeamId, group.Key, ct).ConfigureAwait(false);
            // Case-insensitive because Windows treats names differing only in case as the same
            // file.
            var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var existingWindowsNameByItemId = new Dictionary<string, string>();
            foreach (var existingState in existingStates)
            {
                existingNames.Add(existingState.WindowsName);
                existingWindowsNameByItemId[existingState.ItemId] = existingState.WindowsName;
            }

            // Build placeholder creation requests
            var placeholders = group.Select(item =>
            {
                var sanitized = NorvoNo.Core.Sanitization.WindowsNameSanitizer.Sanitize(item.Name);
                // An item being updated frees its own current name first, so it does not collide
                // with itself and get renamed, e.g. "Report (1)".
                if (existingWindowsNameByItemId.TryGetValue(item.Id, out var currentWindowsName))
                    existingNames.Remove(currentWindowsName);

                var windowsName = NorvoNo.Core.Sanitization.WindowsNameSanitizer.ResolveCollision(sanitized, existingNames);
                // Each resolved name is reserved at once so two incoming siblings that sanitize to
                // the same name get distinct names.
                existingNames.Add(windowsName);

                return new PlaceholderCreateInfo(
                    item.Id,
                    windowsName,
                    item.Size,
                    item.IsDirectory,
                    item.Created,
                    item.Updated);
            }).ToArray();

            // Create placeholders in the local file system
            // Zip group items with their corresponding placeholders to track the actually resolved windowsName
            foreach (var (item, ph) in group.Zip(placeholders))
            {
                // Compute the new relativePath: parent's relativePath + this item's windows name
                string relativePath;
                if (item.ParentId is null)
                {
                    relativePath = ph.WindowsName;
                }
                else
                {
                    var parentState = await _store.GetFileStateAsync(item.ParentId, ct).ConfigureAwait(false);
                    // Backslash is used as separator regardless of platform, matching the
                    // relative-path format read elsewhere.
                    relativePath = parentState is not null ? $"{parentState.RelativePath}\\{ph.WindowsName}" : ph.WindowsName;
                }

                // A renamed or moved item's local entry follows it to its new path.
                var previous = await _store.GetFileStateAsync(item.Id, ct).ConfigureAwait(false);
                if (previous is not null && previous.RelativePath != relativePath)
                    SyncPathHelper.MoveLocalEntry(root.LocalPath, previous.RelativePath, relativePath);

                var state = new LocalFileState(
                    ItemId: item.Id,
                    TeamId: root.TeamId,
                    ParentId: item.ParentId,
                    ServerName: item.Name,
                    WindowsName: ph.WindowsName,
                    RelativePath: relativePath,
                    IsDirectory: item.IsDirectory,
                    Size: item.Size,
                    LastKnownServerSha256: item.Sha256,
                    LocalContentSha256: null,
                    LocalHydrationState: HydrationState.Placeholder,
                    ServerCreated: item.Created,
                    ServerUpdated: item.Updated,
                    LastSeen: DateTimeOffset.UtcNow);

                // Store entries are written before the placeholders exist on disk; if placeholder
                // creation fails, the store already lists these items.
                await _store.UpsertFileStateAsync(state, ct).ConfigureAwait(false);
            }

            // Create placeholders in the actual sync root
            await _cldApi.CreatePlaceholdersAsync(parentPath, placeholders, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the local file system path for a given item by resolving the relative path from the store.
    /// </summary>
    private async Task<string?> BuildLocalPathAsync(string syncRootPath, string itemId, CancellationToken ct)
    {
        var state = await _store.GetFileStateAsync(itemId, ct).ConfigureAwait(false);
        if (state is null) return null;

        return SyncPathHelper.ToLocalPath(syncRootPath, state.RelativePath);
    }

    /// <summary>
    /// Performs a delta sync for all enabled, connected team roots.
    /// Teams without a stored cursor are synced from 30 days back.
    /// </summary>
    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("SyncNow triggered manually");

        var syncRoots = await _store.GetSyncRootsAsync(ct).ConfigureAwait(false);
        // Only teams that connected successfully in this process are synced.
        var teamsToSync = syncRoots
            .Where(r => r.Enabled && _teamConnectionKeys.ContainsKey(r.TeamId))
            .ToList();

        foreach (var root in teamsToSync)
        {
            try
            {
                // The stored delta cursor; without one, changes from the last 30 days are fetched.
                var cursor = await _store.GetSyncCursorAsync(root.TeamId, ct).ConfigureAwait(false) ?? DateTimeOffset.UtcNow.AddDays(-30);
                await DeltaSyncAsync(root, cursor, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SyncNow delta sync failed for team {TeamId}", root.TeamId);
            }
        }
    }

    /// <summary>
    /// Stops sync for all connected teams and disconnects sync roots cleanly.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("SyncEngine stopping - disconnecting {Count} team(s)", _teamConnectionKeys.Count);

        // Stop the reliable sync coordinator first
        if (_coordinator != null)
        {
            try
            {
                // The coordinator is stopped before disconnecting so its sync work is not still
                // running against a disconnected root.
                await _coordinator.StopAllAsync(ct).ConfigureAwait(false);
                _logger.LogDebug("Reliable sync coordinator stopped");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error stopping reliable sync coordinator");
            }
        }

        // A snapshot is iterated so the dictionary can be cleared afterwards regardless of
        // per-team failures.
        foreach (var (teamId, connectionKey) in _teamConnectionKeys.ToList())
        {
            try
            {
                // Unregister context from dispatcher FIRST to prevent new callbacks
                _dispatcher.UnregisterTeamContext(connectionKey);

                await _cldApi.DisconnectSyncRootAsync(connectionKey, ct).ConfigureAwait(false);
                _logger.LogDebug("Disconnected team {TeamId}", teamId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disconnecting team {TeamId}", teamId);
            }
        }

        _teamConnectionKeys.Clear();

        // Dispose contexts (HttpClient instances)
        foreach (var (teamId, context) in _teamContexts)
        {
            try
            {
                // Contexts are disposed only after all roots are disconnected, so no callback can
                // reach a disposed HttpClient.
                await context.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing context for {TeamId}", teamId);
            }
        }
        _teamContexts.Clear();
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Calling this twice is harmless; the second call finds both dictionaries empty.
        await StopAsync().ConfigureAwait(false);
    }
}
