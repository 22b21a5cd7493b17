/*
 * JSON reply to an upload-URL request, carrying an already-exists flag, an optional existing item
 * id and an optional upload URL.
 */
using System.Text.Json.Serialization;

namespace NorvoNo.Api.Dto;

public sealed record UploadUrlResponseDto(
    [property: JsonPropertyName("alreadyExists")]
    bool AlreadyExists,

    [property: JsonPropertyName("existingItemId")]
    string? ExistingItemId,

    [property: JsonPropertyName("uploadUrl")]
    string? UploadUrl,

    [property: JsonPropertyName("uploadMode")]
    string UploadMode = "direct");
