using System.Security.Cryptography;

namespace NorvoNo.Core.Sync;

/// <summary>
/// Streaming SHA-256 implementation of <see cref="IFileHasher"/>.
/// Uses a 1 MB read buffer and <see cref="IncrementalHash"/> for constant memory usage regardless of file size.
/// Takes <see cref="CancellationToken"/> so long hashes can be cancelled on sync pause.
/// </summary>
public sealed class StreamingFileHasher : IFileHasher
{
    private const int BufferSize = 1024 * 1024; // 1 MB

    public async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // useAsync: true enables true async I/O - threads are released during ReadAsync() calls
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: BufferSize, useAsync: true);
        return await ComputeSha256Async(stream, ct).ConfigureAwait(false);
    }

    public async Task<string> ComputeSha256Async(Stream stream, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The token is also passed to ReadAsync so a long read can be cancelled, not only the
            // gap between chunks.
            var bytesRead = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            // A read of zero bytes means end of stream; an empty stream yields the SHA-256 of no
            // data.
            if (bytesRead == 0) break;
            hasher.AppendData(buffer, 0, bytesRead);
        }

        // Lower-case hex, 64 characters for the 32-byte digest, so results can be compared as
        // plain strings.
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }
}
