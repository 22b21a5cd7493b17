/*
 * Outcome of a file conversion, where already being a placeholder also counts as success.
 */
namespace NorvoNo.Core.Abstractions;

public sealed record PlaceholderConversionResult(
    bool Converted,
    bool AlreadyPlaceholder,
    string? ErrorMessage = null)
{
    public bool IsSuccess => Converted || AlreadyPlaceholder;
}
