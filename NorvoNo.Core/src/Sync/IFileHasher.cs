/*
 * SHA-256 hashing of a file path or a stream, returned as a string.
 */
namespace NorvoNo.Core.Sync;

public interface IFileHasher
{
    Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default);
    Task<string> ComputeSha256Async(Stream stream, CancellationToken ct = default);
}
