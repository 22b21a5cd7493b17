/*
 * Async client contract for the remote evmeto API. It lists teams, pulls item changes per team,
 * browses folders and resolves paths. It also fetches file URLs, drives uploads and replacements,
 * and moves, deletes and renames items by id.
 */
using NorvoNo.Core.Models;

namespace NorvoNo.Core.Abstractions;

public interface IEvmetoApi
{
    Task<IReadOnlyList<Team>> GetTeamsAsync(CancellationToken ct = default);
    /// <summary>
    /// since is nullable, so a caller with no stored cursor can still ask for changes.
    /// ILocalStore's cursor has the same type. limit defaults to 500 items.
    /// </summary>
    Task<DeltaResponse> GetDeltaAsync(string teamId, DateTimeOffset? since, int limit = 500, CancellationToken ct = default);
    Task<IReadOnlyList<Item>> GetTreeAsync(string parentId, CancellationToken ct = default);
    Task<ResolvedPath> ResolvePathAsync(string path, CancellationToken ct = default);
    Task<string> GetFileUrlAsync(string itemId, CancellationToken ct = default);
    Task<UploadUrlResponse> RequestUploadUrlAsync(UploadUrlRequest req, CancellationToken ct = default);
    Task<string> ConfirmUploadAsync(ConfirmUploadRequest req, CancellationToken ct = default);
    Task<string> ReplaceItemAsync(string itemId, ReplaceUploadRequest req, CancellationToken ct = default);
    Task MoveItemAsync(string itemId, string targetFolderId, CancellationToken ct = default);
    Task DeleteItemAsync(string itemId, CancellationToken ct = default);
    Task PatchItemTitleAsync(string itemId, string newTitle, CancellationToken ct = default);
}
