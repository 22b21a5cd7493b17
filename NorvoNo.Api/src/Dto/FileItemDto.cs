using System.Text.Json.Serialization;

namespace NorvoNo.Api.Dto;

/// <summary>
/// One entry of the delta feed. Deleted is set on tombstones of items deleted since the cursor.
/// </summary>
public sealed record FileItemDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("parentId")] string? ParentId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("isDirectory")] bool IsDirectory,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("contentType")] string? ContentType,
    [property: JsonPropertyName("created")] DateTimeOffset Created,
    [property: JsonPropertyName("updated")] DateTimeOffset Updated,
    [property: JsonPropertyName("deleted")] DateTimeOffset? Deleted);
