using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvoNo.Api.Dto;

/// <summary>Response for <c>GET /api/files/tree</c> and <c>GET /api/files/tree/{folderId}</c>.</summary>
public sealed record TreeResponseDto(
    [property: JsonPropertyName("items")] IReadOnlyList<TreeItemDto> Items);

/// <summary>
/// A single item in tree response items array.
/// The <see cref="Data"/> field is kept as a raw <see cref="JsonElement"/>; the type-specific
/// properties below are read from it.
/// </summary>
public sealed record TreeItemDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("created")] DateTimeOffset Created,
    [property: JsonPropertyName("updated")] DateTimeOffset Updated,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt)
{
    /// <summary>The team the item belongs to; a tree request names only the folder.</summary>
    [JsonPropertyName("teamId")]
    public string? TeamId { get; init; }

    /// <summary>Display name: prefer <c>title</c> (backend field name), then originalName/name/Id.</summary>
    public string Name
        => GetStringFromData("title")
            ?? GetStringFromData("originalName")
            ?? GetStringFromData("name")
            ?? Id;

    /// <summary>Whether this item is a directory.</summary>
    public bool IsDirectory
        => Data.TryGetProperty("isDirectory", out var dir)
            && dir.ValueKind == JsonValueKind.True;

    /// <summary>File size (bytes); 0 when absent.</summary>
    public long Size
        => Data.TryGetProperty("size", out var sizeProp) && sizeProp.TryGetInt64(out var s) ? s : 0;

    /// <summary>SHA256 hash; null when absent.</summary>
    public string? Sha256
        => GetStringFromData("sha256");

    /// <summary>MIME content type; null when absent.</summary>
    public string? ContentType
        => GetStringFromData("contentType");

    /// <summary>Parent folder id; null when absent.</summary>
    public string? ParentId
        => Data.TryGetProperty("parentId", out var parentProp)
            && parentProp.ValueKind == JsonValueKind.String
            ? parentProp.GetString()
            : null;

    /// <summary>
    /// Returns null when the key is missing or holds a non-string value (number, null, object), so
    /// Name can fall through to the next candidate and finally to Id. Note that TryGetProperty
    /// throws if Data itself is not a JSON object, for example when "data" is absent and the
    /// element is undefined.
    /// </summary>
    private string? GetStringFromData(string key)
        => Data.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
}
