/*
 * Turns a file into a team placeholder, tests placeholder status, marks files in sync and
 * reassigns their item identity.
 */
namespace NorvoNo.Core.Abstractions;

public interface IPlaceholderConverter
{
    Task<PlaceholderConversionResult> ConvertAsync(string filePath, string teamId, CancellationToken ct = default);
    bool IsPlaceholder(string filePath);
    void SetInSync(string filePath);
    void UpdateIdentity(string filePath, string newItemId);
}
