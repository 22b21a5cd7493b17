using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NorvoNo.Api.Exceptions;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Exceptions;
using NorvoNo.Tests.Support;
using S = NorvoNo.Tests.Support.StandInServers;

namespace NorvoNo.Tests.Api;

/// <summary>
/// IClassFixture makes xUnit create one StandInServers for all tests in this class and hand the
/// same instance to each constructor.
/// </summary>
public sealed class EvmetoApiClientTests : IClassFixture<StandInServers>
{
    private readonly StandInServers _servers;

    public EvmetoApiClientTests(StandInServers servers) => _servers = servers;

    [Fact]
    public async Task Reads_teams_tree_paths_delta_pages_and_file_content()
    {
        var api = _servers.CreateApi();

        var teams = await api.GetTeamsAsync();
        // Order matters: the personal team (owner) is expected first and the shared team (member)
        // second.
        Assert.Equal(new[] { (S.PersonalTeamId, S.PersonalTeamName, true, "owner"), (S.SharedTeamId, S.SharedTeamName, false, "member") },
            teams.Select(t => (t.Id, t.Name, t.IsPersonal, t.Role)));

        // A null parent asks for the top level, where the Documents folder is expected to belong
        // to the personal team.
        var root = await api.GetTreeAsync(null!);
        Assert.Contains(root, i => i.Id == S.DocumentsId && i.IsDirectory && i.TeamId == S.PersonalTeamId);
        var docs = await api.GetTreeAsync(S.DocumentsId);
        var readme = Assert.Single(docs, i => i.Id == S.ReadmeId);
        // The cast to long makes the tuple's types match Name, ParentId and Size.
        Assert.Equal(("readme.txt", S.DocumentsId, (long)S.ReadmeText.Length), (readme.Name, readme.ParentId, readme.Size));

        // The root path resolves to an entry with no Id.
        Assert.Null((await api.ResolvePathAsync("/")).Id);
        Assert.Equal(new ResolvedPath(S.ReadmeId, false), await api.ResolvePathAsync("/Documents/readme.txt"));

        // Paged with limit 2, the feed walks every seeded item once, in order, then stops.
        var seen = new List<string>();
        // A null cursor starts the feed at its beginning, and each page's NextCursor is passed
        // into the next request.
        DateTimeOffset? cursor = null;
        DeltaResponse page;
        do
        {
            page = await api.GetDeltaAsync(S.PersonalTeamId, cursor, limit: 2);
            Assert.True(page.Entries.Count <= 2);
            seen.AddRange(page.Entries.Select(e => e.Id));
            cursor = page.NextCursor;
        } while (page.HasMore);
        // Only ids with the itm- prefix are compared, in feed order: Documents, readme, Reports,
        // logo.
        Assert.Equal(new[] { S.DocumentsId, S.ReadmeId, S.ReportsId, S.LogoId }, seen.Where(id => id.StartsWith("itm-")));

        // The returned URL is fetched with a fresh HttpClient that carries no API key, and it must
        // serve the readme text directly.
        var url = await api.GetFileUrlAsync(S.ReadmeId);
        using var http = new HttpClient();
        Assert.Equal(S.ReadmeText, await http.GetStringAsync(url));
    }

    [Fact]
    public async Task Writes_upload_replace_move_rename_and_soft_delete()
    {
        var api = _servers.CreateApi();

        // The item's id stays the same through the replace, move and rename below.
        var id = await _servers.UploadFileAsync(S.PersonalTeamId, S.DocumentsId, "notes.txt", Encoding.UTF8.GetBytes("first"));
        var second = Encoding.UTF8.GetBytes("second version");
        // The server gets the lowercase hex SHA-256 of the new bytes, 64 characters, along with
        // their length.
        var sha = Convert.ToHexStringLower(SHA256.HashData(second));
        // AlreadyExists must be false because this content has not been uploaded before, so the
        // bytes have to be PUT to the returned URL before the replace.
        var url = await api.RequestUploadUrlAsync(new UploadUrlRequest(sha, second.Length, "text/plain", "notes.txt", S.DocumentsId));
        Assert.False(url.AlreadyExists);
        using (var http = new HttpClient())
            (await http.PutAsync(url.UploadUrl, new ByteArrayContent(second))).EnsureSuccessStatusCode();
        // Replacing the content returns the same id, so the item keeps its identity.
        Assert.Equal(id, await api.ReplaceItemAsync(id, new ReplaceUploadRequest(sha, second.Length, "text/plain")));

        await api.MoveItemAsync(id, S.ReportsId);
        await api.PatchItemTitleAsync(id, "renamed.txt");
        // After the move and rename, the item sits under Reports with its new name and carries the
        // hash and size of the second content.
        var moved = Assert.Single(await api.GetTreeAsync(S.ReportsId), i => i.Id == id);
        Assert.Equal(("renamed.txt", sha, (long)second.Length), (moved.Name, moved.Sha256, moved.Size));
        // The path goes through Documents, so Reports is expected to be a folder under Documents.
        Assert.Equal(id, (await api.ResolvePathAsync("/Documents/Reports/renamed.txt")).Id);

        // Once deleted, the item no longer appears in its folder's listing.
        await api.DeleteItemAsync(id);
        Assert.DoesNotContain(await api.GetTreeAsync(S.ReportsId), i => i.Id == id);
    }

    [Fact]
    public async Task Missing_path_or_item_is_ItemNotFoundException()
    {
        var api = _servers.CreateApi();
        const string missing = "itm-missing";

        // For a path lookup, the exception's ItemId holds the path that was asked for, not an id.
        var e = await Assert.ThrowsAsync<ItemNotFoundException>(() => api.ResolvePathAsync("/Documents/nope.txt"));
        Assert.Equal("/Documents/nope.txt", e.ItemId);
        await Assert.ThrowsAsync<ItemNotFoundException>(() => api.GetTreeAsync(missing));
    }

    [Fact]
    public async Task Failures_map_to_the_api_exception_types()
    {
        var api = _servers.CreateApi();

        // The injected 503 applies to requests under /api/teams and must come back as a server
        // exception that keeps the status code.
        await _servers.InjectFaultAsync(503, pathPrefix: "/api/teams");
        var server = await Assert.ThrowsAsync<EvmetoServerException>(() => api.GetTeamsAsync());
        Assert.Equal(503, server.StatusCode);

        // A client built with a key the server does not know must fail with the auth exception.
        await Assert.ThrowsAsync<EvmetoAuthException>(() => _servers.CreateApi("not-a-key").GetTeamsAsync());
        // Asking for the delta of a team the caller is not in must fail as forbidden.
        await Assert.ThrowsAsync<EvmetoForbiddenException>(() => api.GetDeltaAsync("team-of-someone-else", null));
        await Assert.ThrowsAsync<EvmetoValidationException>(() =>
            api.ConfirmUploadAsync(new ConfirmUploadRequest(new string('a', 64), "x.bin", "application/octet-stream", 1, null, null, "test")));

        // Binding port 0 makes the OS pick a free port. Stopping the listener leaves nothing on
        // that port, so connections to it are refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var refused = S.CreateApi($"https://localhost:{port}", new ScriptedTokens(S.ApiKey));
        // No HTTP response ever arrives, so the network exception carries a null StatusCode.
        var network = await Assert.ThrowsAsync<EvmetoNetworkException>(() => refused.GetTeamsAsync());
        Assert.Null(network.StatusCode);
    }

    [Fact]
    public async Task Unauthorized_refreshes_with_the_rejected_token_and_retries_once()
    {
        // A refresh that yields a key the server accepts: the retried call succeeds.
        var tokens = new ScriptedTokens("stale-token", S.ApiKey);
        // Two teams come back after one refresh, and only the stale token was reported as
        // rejected.
        Assert.Equal(2, (await S.CreateApi(_servers.ApiBaseUrl, tokens).GetTeamsAsync()).Count);
        Assert.Equal(new[] { "stale-token" }, tokens.Rejected);

        // A refresh that still yields a rejected token: one retry only, then the 401 surfaces.
        tokens = new ScriptedTokens("stale-token", "also-stale");
        // Rejected still holds a single entry, which shows the client did not ask for a second
        // refresh after the retry failed.
        await Assert.ThrowsAsync<EvmetoAuthException>(() => S.CreateApi(_servers.ApiBaseUrl, tokens).GetTeamsAsync());
        Assert.Equal(new[] { "stale-token" }, tokens.Rejected);

        // An ended session reaches the caller as itself.
        tokens = new ScriptedTokens("stale-token") { RefreshThrows = new SessionExpiredException() };
        await Assert.ThrowsAsync<SessionExpiredException>(() => S.CreateApi(_servers.ApiBaseUrl, tokens).GetTeamsAsync());
    }

    /// <summary>Hands out the tokens in order, one more after each refresh, and records what was rejected.</summary>
    private sealed class ScriptedTokens(params string[] tokens) : IAccessTokenProvider
    {
        /// <summary>
        /// Index of the token currently handed out; only a successful refresh moves it forward.
        /// </summary>
        private int _current;
        public List<string> Rejected { get; } = new();
        public Exception? RefreshThrows { get; init; }
        /// <summary>
        /// Both accessors are empty, so handlers are dropped and the event never fires.
        /// </summary>
        public event EventHandler? SessionExpired { add { } remove { } }

        /// <summary>
        /// Always returns a token from the list, never null.
        /// </summary>
        public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(tokens[_current]);

        public Task<bool> TryRefreshAfterUnauthorizedAsync(string rejectedAccessToken, CancellationToken ct = default)
        {
            // The rejected token is recorded before anything else, so it shows up in Rejected even
            // when the refresh throws or fails.
            Rejected.Add(rejectedAccessToken);
            if (RefreshThrows is not null) throw RefreshThrows;
            // With tokens ("stale-token", S.ApiKey) the first refresh moves from index 0 to 1 and
            // returns true. A later call finds 1 + 1 >= 2 and returns false.
            if (_current + 1 >= tokens.Length) return Task.FromResult(false);
            _current++;
            return Task.FromResult(true);
        }
    }
}
