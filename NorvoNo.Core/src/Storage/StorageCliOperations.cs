/*
 * Carries out list, upload, download and delete commands against a remote storage API, turning
 * slash-separated remote paths into item ids through the API's resolver before acting. Upload
 * hashes the local file and asks the API for an upload URL. It PUTs the bytes only when the
 * response asks for them, then either replaces the item already at the target path or confirms a
 * new one. Download resolves a file, gets its URL and streams the body to a local path. Failures
 * found by these checks come back in small result records, while errors from the API, hasher or
 * HTTP calls propagate as exceptions.
 */
using System.Net.Http.Headers;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sync;

namespace NorvoNo.Core.Storage;

public sealed class StorageCliOperations
{
    private readonly IEvmetoApi _api;
    private readonly IFileHasher _hasher;
    private readonly IHttpClientFactory _httpClientFactory;

    public StorageCliOperations(IEvmetoApi api, IFileHasher hasher, IHttpClientFactory httpClientFactory)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    /// <summary>
    /// A trailing slash is trimmed first: "/a/b/" gives ("/a", "b"), "/a" gives ("/", "a") because
    /// the empty parent becomes root, and a bare "a" also gives ("/", "a"). "/" trims to empty and
    /// yields ("/", "").
    /// </summary>
    public static (string ParentPath, string Name) SplitParentAndName(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var normalized = path.TrimEnd('/');
        var lastSlash = normalized.LastIndexOf('/');
        if (lastSlash < 0)
        {
            return ("/", normalized);
        }
        var parent = normalized[..lastSlash];
        return (parent.Length == 0 ? "/" : parent, normalized[(lastSlash + 1)..]);
    }

    public async Task<StorageLsResult> LsAsync(string path, CancellationToken ct = default)
    {
        var resolved = await _api.ResolvePathAsync(path, ct).ConfigureAwait(false);
        // A null id stands for the root, which is always listed. Only a resolved non-directory is
        // refused.
        if (resolved.Id is not null && !resolved.IsDirectory)
        {
            return StorageLsResult.Failure($"Not a directory: {path}");
        }

        var items = await _api.GetTreeAsync(resolved.Id, ct).ConfigureAwait(false);
        // Sorted by name, ordinal and ignoring case, so "b.txt" and "B.txt" sit together no matter
        // what order the server returns.
        return StorageLsResult.Ok(items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    public async Task<StorageUploadResult> UploadAsync(string localSrc, string destPath, string? contentTypeOverride = null, CancellationToken ct = default)
    {
        if (Directory.Exists(localSrc))
        {
            return StorageUploadResult.Failure($"Cannot upload a directory (no --recursive support yet): {localSrc}");
        }
        if (!File.Exists(localSrc))
        {
            return StorageUploadResult.Failure($"Local file not found: {localSrc}");
        }

        // A root or empty destination keeps the local file's name. Any other destination is read
        // as the full remote file path, parent plus new name.
        var (parentPath, name) = destPath switch
        {
            "/" or "" => ("/", Path.GetFileName(localSrc)),
            _ => SplitParentAndName(destPath),
        };

        var parent = await _api.ResolvePathAsync(parentPath, ct).ConfigureAwait(false);
        if (parent.Id is not null && !parent.IsDirectory)
        {
            return StorageUploadResult.Failure($"Destination parent is not a directory: {parentPath}");
        }

        // The target (parent and name) is looked up before the transfer, so an existing file at the
        // destination gets replaced rather than a duplicate being confirmed next to it.
        var existingItemId = await ResolveExistingFileAsync($"{parentPath.TrimEnd('/')}/{name}", ct).ConfigureAwait(false);

        var info = new FileInfo(localSrc);
        // The hash and size are computed once and reused for the URL request and for the later
        // replace or confirm call, so all of them describe the same content.
        var sha256 = await _hasher.ComputeSha256Async(localSrc, ct).ConfigureAwait(false);
        var contentType = contentTypeOverride ?? DetectContentType(name);

        var urlRequest = new UploadUrlRequest(
            Sha256: sha256,
            Size: info.Length,
            ContentType: contentType,
            OriginalName: name,
            ParentId: parent.Id,
            PreferDirect: true);
        var urlResponse = await _api.RequestUploadUrlAsync(urlRequest, ct).ConfigureAwait(false);

        // No bytes are sent when the server reports the content already exists or gives no URL.
        // The replace or confirm step below still runs with the hash.
        if (!urlResponse.AlreadyExists && urlResponse.UploadUrl is not null)
        {
            // Any mode other than "direct" returns a failure before the file is opened, so nothing
            // is transferred or registered.
            if (urlResponse.UploadMode != "direct")
            {
                return StorageUploadResult.Failure($"Server returned uploadMode='{urlResponse.UploadMode}', but this client only supports 'direct' uploads. Ensure the server has been deployed with preferDirect support.");
            }
            var client = _httpClientFactory.CreateClient("storage-transfer");
            using var fileStream = File.OpenRead(localSrc);
            using var request = new HttpRequestMessage(HttpMethod.Put, urlResponse.UploadUrl)
            {
                Content = new StreamContent(fileStream),
            };
            // The length is set from the FileInfo size taken earlier, so the PUT declares that
            // size explicitly.
            request.Content.Headers.ContentLength = info.Length;
            // TryParse means a malformed content-type override leaves the header unset instead of
            // throwing.
            if (MediaTypeHeaderValue.TryParse(contentType, out var mediaType))
            {
                request.Content.Headers.ContentType = mediaType;
            }
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status throws here, so a failed transfer never reaches the replace or
            // confirm calls.
            response.EnsureSuccessStatusCode();
        }

        // An existing file at the target gets its content replaced under the same id. Otherwise a
        // new item is confirmed under the parent, whose id is null for root.
        if (existingItemId is not null)
        {
            var replaceRequest = new ReplaceUploadRequest(sha256, info.Length, contentType);
            var replaceResponse = await _api.ReplaceItemAsync(existingItemId, replaceRequest, ct).ConfigureAwait(false);
            return StorageUploadResult.Ok(replaceResponse, name, replaced: true);
        }

        var confirmRequest = new ConfirmUploadRequest(sha256, name, contentType, info.Length, parent.Id, null, "windows-cli");
        var confirmResponse = await _api.ConfirmUploadAsync(confirmRequest, ct).ConfigureAwait(false);
        return StorageUploadResult.Ok(confirmResponse, name);
    }

    /// <summary>
    /// This returns an id only for an existing non-directory. A missing path or a directory yields
    /// null, which sends the upload down the confirm-new path. Errors other than item-not-found
    /// propagate.
    /// </summary>
    private async Task<string?> ResolveExistingFileAsync(string destPath, CancellationToken ct)
    {
        try
        {
            var resolved = await _api.ResolvePathAsync(destPath, ct).ConfigureAwait(false);
            return resolved.Id is not null && !resolved.IsDirectory ? resolved.Id : null;
        }
        catch (NorvoNo.Core.Exceptions.ItemNotFoundException)
        {
            return null;
        }
    }

    public static string DetectContentType(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        // The extension is lowercased, so "A.PNG" maps like "a.png". A name with no extension or
        // an unlisted one falls through to application/octet-stream.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".txt" => "text/plain; charset=utf-8",
            ".xml" => "application/xml; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".ico" => "image/x-icon",
            ".pdf" => "application/pdf",
            ".zip" => "application/zip",
            ".apk" => "application/vnd.android.package-archive",
            ".exe" => "application/vnd.microsoft.portable-executable",
            ".ps1" => "text/plain; charset=utf-8",
            ".sh" => "text/plain; charset=utf-8",
            _ => "application/octet-stream",
        };
    }
    public async Task<StorageDownloadResult> DownloadAsync(string sourcePath, string localDst, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(localDst);
        var resolved = await _api.ResolvePathAsync(sourcePath, ct).ConfigureAwait(false);
        // A null id is the root, which has no file content to fetch.
        if (resolved.Id is null)
        {
            return StorageDownloadResult.Failure("Cannot download the root directory");
        }
        if (resolved.IsDirectory)
        {
            return StorageDownloadResult.Failure($"Cannot download a directory (no --recursive support yet): {sourcePath}");
        }

        var downloadUrl = await _api.GetFileUrlAsync(resolved.Id, ct).ConfigureAwait(false);
        // The remote file's own name is used when the local destination turns out to be a folder.
        var (_, name) = SplitParentAndName(sourcePath);
        var localPath = Path.GetFullPath(localDst);
        // A trailing separator or an existing directory makes the destination a folder: "out/"
        // with source "/docs/a.pdf" creates out and writes out/a.pdf. Otherwise the destination is
        // the file path itself and only its parent folder is created.
        if (localDst.EndsWith('/') || localDst.EndsWith('\\') || Directory.Exists(localDst))
        {
            Directory.CreateDirectory(localPath);
            localPath = Path.Combine(localPath, name);
        }
        else
        {
            var parent = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        }

        var client = _httpClientFactory.CreateClient("storage-transfer");
        // ResponseHeadersRead lets the body be streamed to disk as it arrives instead of being
        // buffered in memory first.
        using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var contentStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // File.Create overwrites any existing file at the target path.
        await using var fileStream = File.Create(localPath);
        await contentStream.CopyToAsync(fileStream, ct).ConfigureAwait(false);

        return StorageDownloadResult.Ok(localPath);
    }

    public async Task<StorageRmResult> RmAsync(string path, CancellationToken ct = default)
    {
        var resolved = await _api.ResolvePathAsync(path, ct).ConfigureAwait(false);
        // Only the root is refused. A resolved directory is passed to the delete call like a file.
        if (resolved.Id is null)
        {
            return StorageRmResult.Failure("Cannot delete the root directory");
        }

        await _api.DeleteItemAsync(resolved.Id, ct).ConfigureAwait(false);
        return StorageRmResult.Ok(resolved.Id);
    }
}

/// <summary>
/// Each result record follows one pattern: Ok sets Success with a null Error and the payload, and
/// Failure sets the Error with a null payload.
/// </summary>
public sealed record StorageLsResult(bool Success, string? Error, IReadOnlyList<Item>? Items)
{
    public static StorageLsResult Ok(IReadOnlyList<Item> items) => new(true, null, items);
    public static StorageLsResult Failure(string error) => new(false, error, null);
}

/// <summary>
/// Replaced is true only when an existing item's content was swapped in place, not when a new item
/// was confirmed.
/// </summary>
public sealed record StorageUploadResult(bool Success, string? Error, string? ItemId, string? Name, bool Replaced = false)
{
    public static StorageUploadResult Ok(string itemId, string name, bool replaced = false) => new(true, null, itemId, name, replaced);
    public static StorageUploadResult Failure(string error) => new(false, error, null, null);
}

public sealed record StorageDownloadResult(bool Success, string? Error, string? LocalPath)
{
    public static StorageDownloadResult Ok(string localPath) => new(true, null, localPath);
    public static StorageDownloadResult Failure(string error) => new(false, error, null);
}

public sealed record StorageRmResult(bool Success, string? Error, string? DeletedItemId)
{
    public static StorageRmResult Ok(string deletedItemId) => new(true, null, deletedItemId);
    public static StorageRmResult Failure(string error) => new(false, error, null);
}
