/*
 * Immutable JSON request and response shapes for file operations: confirming or replacing an
 * upload described by a SHA-256 string and byte size, resolving a path to an id, returning a URL,
 * and moving several ids into one target folder with failed entries reported separately. Each
 * positional parameter's JsonPropertyName fixes its camelCase wire name, whatever naming policy
 * the serializer uses.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorvoNo.Api.Dto;

/// <summary>
/// ParentId, TeamId and SourceType are nullable but positional. Only Description has a default, so
/// code that builds this record may leave Description out.
/// </summary>
public sealed record ConfirmUploadRequestDto(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("originalName")] string OriginalName,
    [property: JsonPropertyName("contentType")] string ContentType,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("parentId")] string? ParentId,
    [property: JsonPropertyName("teamId")] string? TeamId,
    [property: JsonPropertyName("sourceType")] string? SourceType,
    [property: JsonPropertyName("description")] string? Description = null);

public sealed record ConfirmUploadResponseDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("created")] bool Created);

public sealed record ReplaceUploadRequestDto(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("contentType")] string ContentType);

public sealed record ReplaceUploadResponseDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

public sealed record ResolvePathResponseDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("isDirectory")] bool IsDirectory);

public sealed record FileUrlResponseDto(
    [property: JsonPropertyName("url")] string Url);

/// <summary>
/// System.Text.Json fills the IReadOnlyList&lt;string&gt; interface with a concrete
/// List&lt;string&gt; when deserializing.
/// </summary>
public sealed record MoveRequestDto(
    [property: JsonPropertyName("ids")] IReadOnlyList<string> Ids,
    [property: JsonPropertyName("targetFolderId")] string TargetFolderId);

/// <summary>
/// Pairs one id from a move request with a free-form reason string.
/// </summary>
public sealed record MoveFailedEntryDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("reason")] string Reason);
