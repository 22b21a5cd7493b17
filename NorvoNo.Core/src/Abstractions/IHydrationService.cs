/*
 * Dehydrates or hydrates a file by path, each call returning a string.
 */
namespace NorvoNo.Core.Abstractions;

public interface IHydrationService
{
    Task<string> DehydrateAsync(string filePath, CancellationToken ct = default);
    Task<string> HydrateAsync(string filePath, CancellationToken ct = default);
}
