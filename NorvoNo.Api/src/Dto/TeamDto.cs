using System.Text.Json.Serialization;

namespace NorvoNo.Api.Dto;

/// <summary>One entry of the teams list; Role is the caller's role in the team.</summary>
public sealed record TeamDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("isPersonal")] bool IsPersonal,
    [property: JsonPropertyName("role")] string Role);
