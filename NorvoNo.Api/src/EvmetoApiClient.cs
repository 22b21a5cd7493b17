/*
 * Maps each Evmeto API call to one HTTP request on the injected HttpClient, whose base address
 * supplies the server. Public methods check their arguments and build a relative path with escaped
 * segments and query values. Calls with a JSON answer go through SendAsync, which deserializes it
 * into a DTO that the method maps to a domain model. Calls whose answer is not needed use
 * SendRawAsync directly. SendRawAsync serializes any body as JSON and turns transport failures
 * into EvmetoNetworkException and error statuses into the typed exceptions. Each call's item key
 * decides whether a 404 becomes ItemNotFoundException. Cancelling the caller's token passes
 * through unchanged.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorvoNo.Api.Dto;
using NorvoNo.Api.Exceptions;
using NorvoNo.Api.Mapping;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Exceptions;
using NorvoNo.Core.Models;

namespace NorvoNo.Api;

/// <summary>
/// HTTP client of the Evmeto API. Paths are relative to <see cref="EvmetoApiOptions.BaseUrl"/>:
/// <list type="bullet">
/// <item>GET api/teams</item>
/// <item>GET api/files/delta?teamId=&amp;since=&amp;limit=</item>
/// <item>GET api/files/tree, GET api/files/tree/{folderId}</item>
/// <item>GET api/files/resolve?path=</item>
/// <item>GET api/files/{id}/url</item>
/// <item>POST api/files/upload-url, POST api/files/confirm, POST api/files/{id}/replace</item>
/// <item>POST api/files/move, DELETE api/files/{id}, PATCH api/files/{id} {"title"}</item>
/// </list>
/// Failures: 400, 401, 403, 5xx and no answer become the types in NorvoNo.Api.Exceptions; a
/// missing item or path becomes <see cref="ItemNotFoundException"/>.
/// </summary>
public sealed class EvmetoApiClient : IEvmetoApi
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ILogger<EvmetoApiClient> _logger;

    public EvmetoApiClient(HttpClient http, ILogger<EvmetoApiClient> logger)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IReadOnlyList<Team>> GetTeamsAsync(CancellationToken ct = default)
    {
        // No item key: a 404 here is about the endpoint, not an item.
        var teams = await SendAsync<List<TeamDto>>(HttpMethod.Get, "api/teams", null, null, ct).ConfigureAwait(false);
        // Mapped into an array, so the caller gets a snapshot of the list.
        return teams.Select(t => t.ToDomain()).ToArray();
    }

    public async Task<DeltaResponse> GetDeltaAsync(string teamId, DateTimeOffset? since, int limit = 500, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(teamId);
        // For teamId "t 1" and the default limit this gives
        // api/files/delta?teamId=t%201&limit=500. Invariant culture keeps the digits ASCII under
        // any locale.
        var path = $"api/files/delta?teamId={Uri.EscapeDataString(teamId)}&limit={limit.ToString(CultureInfo.InvariantCulture)}";
        // The cursor uses the round-trip "O" format, which keeps the offset and fractional
        // seconds. It is escaped so a '+' in the offset is not read as a space.
        if (since.HasValue)
            path += "&since=" + Uri.EscapeDataString(since.Value.ToString("O", CultureInfo.InvariantCulture));
        var dto = await SendAsync<DeltaResponseDto>(HttpMethod.Get, path, null, null, ct).ConfigureAwait(false);
        // The team id is passed along so the mapped entries carry their team.
        return dto.ToDomain(teamId);
    }

    public async Task<IReadOnlyList<Item>> GetTreeAsync(string parentId, CancellationToken ct = default)
    {
        // A null parent lists the root.
        var path = parentId is null ? "api/files/tree" : "api/files/tree/" + Uri.EscapeDataString(parentId);
        // parentId is the item key, so a 404 for a folder becomes ItemNotFoundException. For the
        // root it is null, and a 404 stays EvmetoNotFoundException.
        var dto = await SendAsync<TreeResponseDto>(HttpMethod.Get, path, null, parentId, ct).ConfigureAwait(false);
        // Items the server sends without a TeamId get an empty team id.
        return dto.Items.Select(i => i.ToDomain(i.TeamId ?? string.Empty)).ToArray();
    }

    public async Task<ResolvedPath> ResolvePathAsync(string path, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The looked-up path is the item key, so an unknown path becomes ItemNotFoundException
        // naming that path.
        var dto = await SendAsync<ResolvePathResponseDto>(
            HttpMethod.Get, "api/files/resolve?path=" + Uri.EscapeDataString(path), null, path, ct).ConfigureAwait(false);
        return dto.ToDomain();
    }

    public async Task<string> GetFileUrlAsync(string itemId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        // A 404 here means the file itself is missing, so the item id is the key.
        var dto = await SendAsync<FileUrlResponseDto>(HttpMethod.Get, ItemPath(itemId) + "/url", null, itemId, ct).ConfigureAwait(false);
        return dto.Url;
    }

    public async Task<UploadUrlResponse> RequestUploadUrlAsync(UploadUrlRequest req, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(req);
        // A 404 is attributed to the parent folder. With no ParentId it stays
        // EvmetoNotFoundException.
        var dto = await SendAsync<UploadUrlResponseDto>(HttpMethod.Post, "api/files/upload-url", req.ToDto(), req.ParentId, ct).ConfigureAwait(false);
        return dto.ToDomain();
    }

    public async Task<string> ConfirmUploadAsync(ConfirmUploadRequest req, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(req);
        // Confirms the upload announced by RequestUploadUrlAsync and returns the id the server
        // gives the new item.
        var dto = await SendAsync<ConfirmUploadResponseDto>(HttpMethod.Post, "api/files/confirm", req.ToDto(), req.ParentId, ct).ConfigureAwait(false);
        return dto.Id;
    }

    public async Task<string> ReplaceItemAsync(string itemId, ReplaceUploadRequest req, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        ArgumentNullException.ThrowIfNull(req);
        // Returns the id from the server's answer, which callers use rather than assuming it
        // equals itemId.
        var dto = await SendAsync<ReplaceUploadResponseDto>(HttpMethod.Post, ItemPath(itemId) + "/replace", req.ToDto(), itemId, ct).ConfigureAwait(false);
        return dto.Id;
    }

    public async Task MoveItemAsync(string itemId, string targetFolderId, CancellationToken ct = default)
    {
        // The 404 key is the target folder, or the item itself when no target is given.
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        // The answer lists the items that could not be moved; a missing target folder is a 404.
        var failed = await SendAsync<List<MoveFailedEntryDto>>(
            HttpMethod.Post, "api/files/move", new MoveRequestDto(new[] { itemId }, targetFolderId),
            targetFolderId ?? itemId, ct).ConfigureAwait(false);
        // Only the entry for this item matters. If it is absent, the move succeeded.
        var mine = failed.FirstOrDefault(f => f.Id == itemId);
        if (mine is null)
            return;
        // The reason "not_found" maps to ItemNotFoundException. Any other reason becomes a
        // validation error that includes the reason text.
        if (mine.Reason == "not_found")
            throw new ItemNotFoundException(itemId);
        throw new EvmetoValidationException($"Could not move item {itemId}: {mine.Reason}");
    }

    public async Task DeleteItemAsync(string itemId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        // The answer is not needed: reaching this line without an exception means the delete
        // succeeded, and the response is only disposed.
        using var _ = await SendRawAsync(HttpMethod.Delete, ItemPath(itemId), null, itemId, ct).ConfigureAwait(false);
    }

    public async Task PatchItemTitleAsync(string itemId, string newTitle, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        ArgumentException.ThrowIfNullOrEmpty(newTitle);
        // Serialized with the Web options as {"title": "..."}.
        var body = new Dictionary<string, string> { ["title"] = newTitle };
        using var _ = await SendRawAsync(HttpMethod.Patch, ItemPath(itemId), body, itemId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Escapes the id so a '/' or '?' in it stays inside one path segment.
    /// </summary>
    private static string ItemPath(string itemId) => "api/files/" + Uri.EscapeDataString(itemId);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? itemKey, CancellationToken ct)
    {
        using var response = await SendRawAsync(method, path, body, itemKey, ct).ConfigureAwait(false);
        try
        {
            // A JSON null answer deserializes to null and falls through to the empty-answer
            // exception below. An empty or malformed body throws JsonException and becomes the
            // unreadable-answer exception.
            var result = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
            if (result is not null)
                return result;
        }
        catch (JsonException ex)
        {
            // StripQuery keeps query values, such as looked-up paths, out of the message. The full
            // URI still travels on the exception.
            throw new EvmetoApiException($"The Evmeto server sent an unreadable answer to {method} /{StripQuery(path)}.",
                (int)response.StatusCode, response.RequestMessage?.RequestUri, ex);
        }
        throw new EvmetoApiException($"The Evmeto server sent an empty answer to {method} /{StripQuery(path)}.",
            (int)response.StatusCode, response.RequestMessage?.RequestUri);
    }

    /// <summary>
    /// Sends one request and returns the successful response; <paramref name="itemKey"/> names the
    /// item or path a 404 is about, or is null when a 404 is not about an item.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, string? itemKey, CancellationToken ct)
    {
        // A relative path, so the HttpClient's base address decides the server.
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // Buffered, so the auth handler can send it a second time after a refresh.
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonOptions), Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            // The HttpClient's handlers, such as the bearer handler, may send this request a
            // second time after a 401.
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // No answer at all, such as a refused connection or DNS failure, becomes
            // EvmetoNetworkException.
            throw new EvmetoNetworkException($"Could not reach the Evmeto server at {_http.BaseAddress}: {ex.Message}", request.RequestUri, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is still live is the HttpClient
            // timeout firing. The caller's own cancellation is left to propagate.
            throw new EvmetoNetworkException($"The Evmeto server at {_http.BaseAddress} did not answer within {_http.Timeout.TotalSeconds:0} seconds.", request.RequestUri, ex);
        }

        // The success response goes back undisposed, and its caller disposes it.
        if (response.IsSuccessStatusCode)
            return response;

        // Disposed once the error body has been read and the exception built.
        using (response)
        {
            var status = (int)response.StatusCode;
            var uri = response.RequestMessage?.RequestUri;
            var what = $"{method} /{StripQuery(path)}";
            // Read before the switch so a 400 can quote the server's error text.
            var detail = await ReadErrorAsync(response, ct).ConfigureAwait(false);
            _logger.LogDebug("Evmeto API {What} answered {Status}", what, status);
            // A DELETE answered 404 with item key "abc" becomes ItemNotFoundException for "abc"
            // wrapping EvmetoNotFoundException. A status not listed, such as 409, becomes a plain
            // EvmetoApiException with that status.
            throw status switch
            {
                400 => new EvmetoValidationException($"The Evmeto server rejected {what}: {detail ?? "bad request"}", uri),
                401 => new EvmetoAuthException("The Evmeto server did not accept the sign-in (401). Sign in again.", uri),
                403 => new EvmetoForbiddenException($"Access denied by the Evmeto server for {what} (403).", uri),
                404 when itemKey is not null => new ItemNotFoundException(itemKey, $"Not found in Evmeto storage: {itemKey}",
                    new EvmetoNotFoundException($"{what} answered 404.", uri)),
                404 => new EvmetoNotFoundException($"Not found on the Evmeto server: {what} (404).", uri),
                >= 500 => new EvmetoServerException($"The Evmeto server failed on {what} ({status} {response.ReasonPhrase}).", status, uri),
                _ => new EvmetoApiException($"The Evmeto server answered {what} with {status} {response.ReasonPhrase}.", status, uri),
            };
        }
    }

    /// <summary>
    /// "api/files/resolve?path=x" becomes "api/files/resolve". A path with no '?' is returned as it
    /// is.
    /// </summary>
    private static string StripQuery(string path)
    {
        var q = path.IndexOf('?');
        return q < 0 ? path : path[..q];
    }

    /// <summary>Reads the "error" text of a JSON error body, if there is one.</summary>
    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // The error body is read as text first, so a non-JSON body can be detected by the
            // parse below.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty or non-JSON body makes Parse throw JsonException.
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException)
        {
            // An unreadable or non-JSON body gives null, so the error message relies on the status
            // alone.
            return null;
        }
    }
}
