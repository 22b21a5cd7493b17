/*
 * Immutable positional records for API requests and responses: a page of delta entries with a
 * timestamp cursor, a resolved path, and the payloads for requesting an upload URL, confirming an
 * upload, and replacing content.
 */
using NorvoNo.Core.Models;

namespace NorvoNo.Core.Abstractions;

/// <summary>
/// The cursor is a nullable timestamp rather than a string token.
/// </summary>
public sealed record DeltaResponse(
    IReadOnlyList<Item> Entries,
    DateTimeOffset? NextCursor,
    bool HasMore);

public sealed record ResolvedPath(
    string Id,
    bool IsDirectory);

/// <summary>
/// PreferDirect defaults to false, so callers may omit it.
/// </summary>
public sealed record UploadUrlRequest(
    string Sha256,
    long Size,
    string ContentType,
    string OriginalName,
    string? ParentId,
    bool PreferDirect = false);

public sealed record UploadUrlResponse(
    bool AlreadyExists,
    string? ExistingItemId,
    string? UploadUrl,
    string UploadMode);

public sealed record ConfirmUploadRequest(
    string Sha256,
    string OriginalName,
    string ContentType,
    long Size,
    string? ParentId,
    string? TeamId,
    string SourceType);

public sealed record ReplaceUploadRequest(
    string Sha256,
    long Size,
    string ContentType);
