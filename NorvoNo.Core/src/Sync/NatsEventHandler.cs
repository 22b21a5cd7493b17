using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sanitization;
using NorvoNo.Core.Telemetry;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Handles individual NATS item events for reliability (add/update/delete).
/// </summary>
public sealed class NatsEventHandler
{
    private readonly ILocalStore _store;
    private readonly ICldApiClient _cldApi;
    private readonly PathItemIdMapper _mapper;
    private readonly SyncRootRegistry _syncRoots;
    private readonly ILogger<NatsEventHandler> _logger;

    public NatsEventHandler(
        ILocalStore store,
        ICldApiClient cldApi,
        PathItemIdMapper mapper,
        SyncRootRegistry syncRoots,
        ILogger<NatsEventHandler> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _cldApi = cldApi ?? throw new ArgumentNullException(nameof(cldApi));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _syncRoots = syncRoots ?? throw new ArgumentNullException(nameof(syncRoots));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Handle a NATS item event. Idempotent: duplicate events produce same result.
    /// </summary>
    public async Task HandleAsync(string teamId, NatsItemEvent evt, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentNullException.ThrowIfNull(evt);

        // The tag uses the upper-cased type, so "insert" and "INSERT" count under one value,
        // matching the case-insensitive switch below.
        EvmetoMetrics.NatsEvents.Add(1, new KeyValuePair<string, object?>("event.type", evt.EventType.ToUpperInvariant()), new KeyValuePair<string, object?>("team.id", teamId));
        // INSERT and UPDATE share one path: whether the item is new is decided from local state,
        // not from the event type, so a repeated or out-of-order INSERT becomes an update.
        switch (evt.EventType.ToUpperInvariant())
        {
            case "INSERT":
            case "UPDATE":
                await HandleUpsertAsync(teamId, evt.Record, ct).ConfigureAwait(false);
                break;
            case "DELETE":
                await HandleDeleteAsync(teamId, evt.Record.Id, ct).ConfigureAwait(false);
                break;
            // Unknown types are logged and dropped rather than thrown, so one odd event does not
            // stop the caller's event loop.
            default:
                _logger.LogDebug("Ignoring unknown event type {EventType} for item {ItemId}",
                    evt.EventType, evt.Record.Id);
                break;
        }
    }

    private async Task HandleUpsertAsync(string teamId, Item item, CancellationToken ct)
    {
        // Without a registered sync root there is nowhere to put a placeholder, so nothing is
        // stored either; a later event after registration will create the item as new.
        var syncRootPath = _syncRoots.GetLocalPath(teamId);
        if (syncRootPath is null)
        {
            _logger.LogDebug("No sync root registered for team {TeamId}, skipping upsert", teamId);
            return;
        }

        var existing = await _store.GetFileStateAsync(item.Id, ct).ConfigureAwait(false);
        // The stored name and path use the sanitized name, while ServerName keeps the raw server
        // name so both stay available.
        var windowsName = WindowsNameSanitizer.Sanitize(item.Name);

        if (existing is null)
        {
            await HandleNewItemAsync(teamId, item, windowsName, syncRootPath, ct).ConfigureAwait(false);
        }
        else
        {
            await HandleUpdateAsync(teamId, item, existing, windowsName, syncRootPath, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates the placeholder on disk, then records local state with Placeholder hydration; a
    /// failed creation records nothing, so a later event creates the item as new.
    /// </summary>
    private async Task HandleNewItemAsync(string teamId, Item item, string windowsName, string syncRootPath, CancellationToken ct)
    {
        _logger.LogDebug("NatsEventHandler INSERT: {ItemId} ({NameHash})", item.Id, TelemetryPii.HashFileName(item.Name));

        // Build parent path
        var parentRelPath = item.ParentId is null
            ? string.Empty
            : await _mapper.BuildRelativePathAsync(item.ParentId, teamId, _store, ct).ConfigureAwait(false);

        // A null parent means the item sits at the sync root, so its relative path is just its
        // name; otherwise, with parent "A\B" and name "c.txt", it becomes "A\B\c.txt".
        var relativePath = string.IsNullOrEmpty(parentRelPath)
            ? windowsName
            : parentRelPath + "\\" + windowsName;

        // Relative paths are backslash-joined; ToLocalPath maps them onto the root.
        var parentAbsPath = string.IsNullOrEmpty(parentRelPath)
            ? syncRootPath
            : SyncPathHelper.ToLocalPath(syncRootPath, parentRelPath);

        var placeholder = new PlaceholderCreateInfo(
            ItemId: item.Id,
            WindowsName: windowsName,
            Size: item.Size,
            IsDirectory: item.IsDirectory,
            ServerCreated: item.Created,
            ServerUpdated: item.Updated);

        // Create placeholder
        try
        {
            await _cldApi.CreatePlaceholdersAsync(parentAbsPath, [placeholder], ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failure is logged and no database row is written, so the item stays unknown locally.
            _logger.LogWarning(ex, "Failed to create placeholder for {ItemId} at {PathHash}", item.Id, TelemetryPii.SanitizePath(parentAbsPath));
            return;
        }

        // Update database
        var fileState = new LocalFileState(
            ItemId: item.Id,
            TeamId: teamId,
            ParentId: item.ParentId,
            ServerName: item.Name,
            WindowsName: windowsName,
            RelativePath: relativePath,
            IsDirectory: item.IsDirectory,
            Size: item.Size,
            LastKnownServerSha256: item.Sha256,
            LocalContentSha256: null,
            LocalHydrationState: HydrationState.Placeholder,
            ServerCreated: item.Created,
            ServerUpdated: item.Updated,
            LastSeen: DateTimeOffset.UtcNow);

        await _store.UpsertFileStateAsync(fileState, ct);
    }

    /// <summary>
    /// Refreshes stored server metadata, drops a stale hydrated copy when server content changes,
    /// and moves the local entry when the server renamed or moved the item.
    /// </summary>
    private async Task HandleUpdateAsync(
        string teamId, Item item, LocalFileState existing,
        string windowsName, string syncRootPath, CancellationToken ct)
    {
        _logger.LogDebug("NatsEventHandler UPDATE: {ItemId} ({NameHash})", item.Id, TelemetryPii.HashFileName(item.Name));
        // The item's place on disk follows its folders' current names: a stored path stays as it
        // was when a folder above it is renamed or moved.
        existing = existing with { RelativePath = (await _mapper.BuildRelativePathAsync(item.Id, teamId, _store, ct).ConfigureAwait(false))! };

        // If server SHA256 changed and we have a hydrated local copy, dehydrate
        var sha256Changed = item.Sha256 is not null &&
                            !string.Equals(item.Sha256, existing.LastKnownServerSha256, StringComparison.OrdinalIgnoreCase);

        // Only a hydrated file holds local content that is now out of date; placeholders fetch on
        // demand and directories have no content hash. A failed dehydrate keeps the old hash and
        // state, so the next event tries again.
        if (sha256Changed && existing.LocalHydrationState == HydrationState.Hydrated && !item.IsDirectory)
        {
            var fullPath = SyncPathHelper.ToLocalPath(syncRootPath, existing.RelativePath);
            try
            {
                await _cldApi.DehydratePlaceholderAsync(fullPath, ct).ConfigureAwait(false);
                _logger.LogInformation("Dehydrated {ItemId} due to server content change", item.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to dehydrate {ItemId} at {PathHash}", item.Id, TelemetryPii.SanitizePath(fullPath));
                sha256Changed = false;
                item = item with { Sha256 = existing.LastKnownServerSha256 };
            }
        }

        // A rename or move takes a name no other sibling holds, e.g. "Report (1).txt", and the
        // local entry follows it.
        var relativePath = existing.RelativePath;
        if (item.Name != existing.ServerName || item.ParentId != existing.ParentId)
        {
            var siblings = await _store.ListChildrenAsync(teamId, item.ParentId!, ct).ConfigureAwait(false);
            windowsName = WindowsNameSanitizer.ResolveCollision(windowsName, new HashSet<string>(
                siblings.Where(s => s.ItemId != item.Id).Select(s => s.WindowsName), StringComparer.OrdinalIgnoreCase));
            var parentRelPath = item.ParentId is null
                ? string.Empty
                : await _mapper.BuildRelativePathAsync(item.ParentId, teamId, _store, ct).ConfigureAwait(false);
            relativePath = string.IsNullOrEmpty(parentRelPath) ? windowsName : parentRelPath + "\\" + windowsName;
            try
            {
                SyncPathHelper.MoveLocalEntry(syncRootPath, existing.RelativePath, relativePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to move {ItemId} to its new server location", item.Id);
            }
        }
        else
        {
            windowsName = existing.WindowsName;
        }

        // A null server hash keeps the last known one, so an event without a hash never counts as
        // a content change.
        var updated = existing with
        {
            ServerName = item.Name,
            WindowsName = windowsName,
            RelativePath = relativePath,
            ParentId = item.ParentId,
            LastKnownServerSha256 = item.Sha256 ?? existing.LastKnownServerSha256,
            LocalHydrationState = sha256Changed && existing.LocalHydrationState == HydrationState.Hydrated
                ? HydrationState.Placeholder
                : existing.LocalHydrationState,
            ServerUpdated = item.Updated,
            LastSeen = DateTimeOffset.UtcNow,
        };

        await _store.UpsertFileStateAsync(updated, ct);
    }

    /// <summary>
    /// Removes the local file or empty folder, then always removes the stored state, even when the
    /// root is unregistered or the disk delete fails.
    /// </summary>
    private async Task HandleDeleteAsync(string teamId, string itemId, CancellationToken ct)
    {
        _logger.LogDebug("NatsEventHandler DELETE: {ItemId}", itemId);

        var existing = await _store.GetFileStateAsync(itemId, ct).ConfigureAwait(false);
        // An unknown item has no local path to remove, which also makes a repeated DELETE
        // harmless.
        if (existing is null)
        {
            _logger.LogDebug("DELETE for unknown item {ItemId}, no-op", itemId);
            return;
        }

        var syncRootPath = _syncRoots.GetLocalPath(teamId);
        if (syncRootPath is not null)
        {
            var fullPath = SyncPathHelper.ToLocalPath(syncRootPath,
                (await _mapper.BuildRelativePathAsync(itemId, teamId, _store, ct).ConfigureAwait(false))!);
            try
            {
                // Directory.Delete with recursive false throws on a non-empty folder; that is
                // caught and logged, and the folder stays on disk.
                if (!existing.IsDirectory && File.Exists(fullPath))
                    File.Delete(fullPath);
                else if (existing.IsDirectory && Directory.Exists(fullPath))
                    Directory.Delete(fullPath, false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to remove local file for deleted item {ItemId}", itemId);
            }
        }

        await _store.DeleteFileStateAsync(itemId, ct).ConfigureAwait(false);
        _logger.LogInformation("Removed local state for deleted item {ItemId}", itemId);
    }
}
