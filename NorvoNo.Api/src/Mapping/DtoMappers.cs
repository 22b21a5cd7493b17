/*
 * Extension methods that convert between wire DTOs and Core domain records. Responses map from DTO
 * to domain, and requests map from domain to DTO. Each mapping is a positional constructor call,
 * so argument order must match the target's parameter order. The item mappings take a team id as
 * an argument and stamp it onto every item produced.
 */
using NorvoNo.Api.Dto;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;

namespace NorvoNo.Api.Mapping;

/// <summary>
/// Mappere mellom API-DTOer og domain-modeller. Holder Core fri for
/// <c>System.Text.Json</c>-attributter og JSON-spesialtilfeller.
/// </summary>
public static class DtoMappers
{
    public static Team ToDomain(this TeamDto dto) =>
        new(dto.Id, dto.Name, dto.IsPersonal, dto.Role);

    public static Item ToDomain(this FileItemDto dto, string teamId) =>
        new(dto.Id, teamId, dto.ParentId, dto.Name, dto.IsDirectory, dto.Size, dto.Sha256, dto.ContentType, dto.Created, dto.Updated, dto.Deleted);

    /// <summary>
    /// The cursor arrives as a string but becomes a DateTimeOffset. A null cursor stays null, and
    /// text that DateTimeOffset.Parse cannot read throws FormatException.
    /// </summary>
    public static DeltaResponse ToDomain(this DeltaResponseDto dto, string teamId) =>
        new(
            dto.Entries.Select(e => e.ToDomain(teamId)).ToArray(),
            dto.NextCursor is null ? null : DateTimeOffset.Parse(dto.NextCursor),
            dto.HasMore);

    /// <summary>
    /// Unlike the FileItemDto mapping, this passes no deleted value to Item.
    /// </summary>
    public static Item ToDomain(this TreeItemDto dto, string teamId) =>
        new(dto.Id, teamId, dto.ParentId, dto.Name, dto.IsDirectory, dto.Size, dto.Sha256, dto.ContentType, dto.Created, dto.Updated);

    public static UploadUrlRequestDto ToDto(this UploadUrlRequest domain) =>
        new(domain.Sha256, domain.Size, domain.ContentType, domain.OriginalName, domain.ParentId, domain.PreferDirect);

    public static UploadUrlResponse ToDomain(this UploadUrlResponseDto dto) =>
        new(dto.AlreadyExists, dto.ExistingItemId, dto.UploadUrl, dto.UploadMode);

    public static ResolvedPath ToDomain(this ResolvePathResponseDto dto) =>
        new(dto.Id, dto.IsDirectory);

    public static ConfirmUploadRequestDto ToDto(this ConfirmUploadRequest domain) =>
        new(domain.Sha256, domain.OriginalName, domain.ContentType, domain.Size, domain.ParentId, domain.TeamId, domain.SourceType);

    public static ReplaceUploadRequestDto ToDto(this ReplaceUploadRequest domain) =>
        new(domain.Sha256, domain.Size, domain.ContentType);
}
