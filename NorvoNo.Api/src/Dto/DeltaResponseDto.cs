/*
 * JSON shape of one page of a delta listing: changed entries, an optional next-cursor string and a
 * more-pages flag.
 */
using System.Text.Json.Serialization;

namespace NorvoNo.Api.Dto;

public sealed record DeltaResponseDto(
    [property: JsonPropertyName("entries")]
    IReadOnlyList<FileItemDto> Entries,

    [property: JsonPropertyName("nextCursor")]
    string? NextCursor,

    [property: JsonPropertyName("hasMore")]
    bool HasMore);
