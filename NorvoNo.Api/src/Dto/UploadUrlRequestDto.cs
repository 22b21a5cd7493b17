/*
 * JSON body asking for an upload URL, identifying content by SHA-256 hash and byte size, plus
 * name, content type and optional parent.
 */
using System.Text.Json.Serialization;

namespace NorvoNo.Api.Dto;

public sealed record UploadUrlRequestDto(
    [property: JsonPropertyName("sha256")]
    string Sha256,

    [property: JsonPropertyName("size")]
    long Size,

    [property: JsonPropertyName("contentType")]
    string ContentType,

    [property: JsonPropertyName("originalName")]
    string OriginalName,

    [property: JsonPropertyName("parentId")]
    string? ParentId,

    [property: JsonPropertyName("preferDirect")]
    bool PreferDirect = false);
