// Stand-in for the Evmeto server (API, file storage and OAuth2 sign-in), for running and testing
// NorvoNo on a machine without the real service. State is in memory, seeded at start.
//
// Run:  dotnet EvmetoServer.dll --Seed <seed.json> [--Port 5443] [--Nats:Url nats://127.0.0.1:4222]
//       [--Tls:PfxPath /etc/evmeto-stub/localhost.pfx] [--Admin:Key <secret>]
// https only, on localhost, with the certificate stubs/setup.sh makes and trusts.
//
// Sign-in (OAuth2 authorization code + PKCE S256), relative to the server's base address:
//   GET  /oauth/authorize   response_type=code, redirect_uri (http on 127.0.0.1/localhost/[::1]),
//                           code_challenge, code_challenge_method=S256, state, client_id, scope
//                           → 302 to redirect_uri?code=…&state=… at once (the user approves)
//   POST /oauth/token       application/x-www-form-urlencoded:
//                           grant_type=authorization_code, code, code_verifier, redirect_uri
//                           grant_type=refresh_token, refresh_token (rotated: the old one is spent)
//                           → 200 {"access_token","token_type":"Bearer","expires_in","refresh_token"}
//                           → 400 {"error":"invalid_grant"} for a spent/unknown code or refresh token
//                             or a wrong verifier; {"error":"invalid_request"|"unsupported_grant_type"}
// API (Authorization: Bearer <seeded API key or issued access token>, else 401):
//   GET api/teams · GET api/files/delta?teamId&since&limit · GET api/files/tree[/{folderId}]
//   GET api/files/resolve?path · GET api/files/{id}/url · POST api/files/upload-url
//   POST api/files/confirm · POST api/files/{id}/replace · POST api/files/move
//   DELETE api/files/{id} · PATCH api/files/{id} {"title"}
// Content URLs (signed, no bearer): GET/PUT storage/blobs/{sha256}?…&sig=… (GET honours Range).
// Path-based calls (tree root, resolve, confirm without parent or team) address the caller's
// personal team, else its first team.
// With Admin:Key set: POST admin/faults {"status","count","pathPrefix"} (header X-Admin-Key) makes
// the next matching requests answer that status. GET health answers once the server is up.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EvmetoServer;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

var seedPath = config["Seed"] ?? throw new InvalidOperationException("--Seed <file> is required");
var store = new Store();
store.LoadSeed(seedPath);
builder.Services.AddSingleton(store);
builder.Services.AddHostedService<RealtimePublisher>();

var port = config.GetValue("Port", 5443);
var pfxPath = config["Tls:PfxPath"] ?? "/etc/evmeto-stub/localhost.pfx";
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    k.ListenLocalhost(port, l => l.UseHttps(pfxPath, ""));
});

var tokenLifetime = TimeSpan.FromHours(1);
var adminKey = config["Admin:Key"];
var urlKey = RandomNumberGenerator.GetBytes(32);
var faults = new ConcurrentQueue<(int Status, string Prefix)>();

var app = builder.Build();

// ---- injected faults, then bearer auth for api/ ----
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "/";
    if (!path.StartsWith("/admin") && path != "/health" && faults.TryPeek(out var f) && path.StartsWith(f.Prefix)
        && faults.TryDequeue(out f))
    {
        ctx.Response.StatusCode = f.Status;
        await ctx.Response.WriteAsJsonAsync(new { error = "injected fault" });
        return;
    }
    if (path.StartsWith("/api/"))
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var grants = header.StartsWith("Bearer ", StringComparison.Ordinal) ? store.Authenticate(header[7..].Trim()) : null;
        if (grants is null)
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = "unauthorized" });
            return;
        }
        ctx.Items["grants"] = grants;
    }
    await next();
});

static Grants G(HttpContext ctx) => (Grants)ctx.Items["grants"]!;
static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
static string BaseOf(HttpRequest r) => $"{r.Scheme}://{r.Host}";

static object Flat(ItemRec i) => new
{
    id = i.Id, parentId = i.ParentId, name = i.Name, isDirectory = i.IsDirectory, size = i.Size,
    sha256 = i.Sha256, contentType = i.ContentType, created = i.Created, updated = i.Updated, deleted = i.Deleted,
};

static object Tree(ItemRec i) => new
{
    id = i.Id,
    teamId = i.TeamId,
    type = i.IsDirectory ? "folder" : "file",
    data = new { title = i.Name, isDirectory = i.IsDirectory, size = i.Size, sha256 = i.Sha256, contentType = i.ContentType, parentId = i.ParentId },
    created = i.Created,
    updated = i.Updated,
    expiresAt = (DateTimeOffset?)null,
};

string Sign(string method, string sha, string extra, long expires) =>
    Convert.ToHexStringLower(HMACSHA256.HashData(urlKey, Encoding.UTF8.GetBytes($"{method}\n{sha}\n{extra}\n{expires}")));

bool Verify(string method, string sha, string extra, long expires, string? sig) =>
    sig is not null && expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
    && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(method, sha, extra, expires)), Encoding.ASCII.GetBytes(sig));

app.MapGet("/health", () => Results.Text("ok"));

// ---- API ----

app.MapGet("/api/teams", (HttpContext ctx) =>
    Results.Json(store.TeamsOf(G(ctx)).Select(t => new { id = t.Team.Id, name = t.Team.Name, isPersonal = t.Team.IsPersonal, role = t.Role })));

app.MapGet("/api/files/delta", (HttpContext ctx, string? teamId, string? since, int? limit) =>
{
    if (string.IsNullOrEmpty(teamId)) return Error(400, "teamId is required");
    if (!G(ctx).Has(teamId)) return Error(403, "no access to team");
    DateTimeOffset? sinceAt = null;
    if (!string.IsNullOrEmpty(since))
    {
        if (!DateTimeOffset.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var s))
            return Error(400, "since is not a timestamp");
        sinceAt = s;
    }
    var (page, hasMore) = store.Delta(teamId, sinceAt, Math.Clamp(limit ?? 500, 1, 1000));
    var cursor = page.Count > 0 ? page[^1].Updated : sinceAt;
    return Results.Json(new
    {
        entries = page.Select(Flat),
        nextCursor = cursor?.ToString("O", CultureInfo.InvariantCulture),
        hasMore,
    });
});

IResult TreeOf(HttpContext ctx, string? folderId)
{
    string teamId;
    if (folderId is null)
    {
        var team = store.DefaultTeam(G(ctx));
        if (team is null) return Results.Json(new { items = Array.Empty<object>() });
        teamId = team;
    }
    else
    {
        var folder = store.Find(G(ctx), folderId);
        if (folder is null) return Error(404, "not_found");
        if (!folder.IsDirectory) return Error(400, "not a folder");
        teamId = folder.TeamId;
    }
    return Results.Json(new { items = store.Children(teamId, folderId).Select(Tree) });
}

app.MapGet("/api/files/tree", (HttpContext ctx) => TreeOf(ctx, null));
app.MapGet("/api/files/tree/{folderId}", (HttpContext ctx, string folderId) => TreeOf(ctx, folderId));

app.MapGet("/api/files/resolve", (HttpContext ctx, string? path) =>
{
    var team = store.DefaultTeam(G(ctx));
    if (team is null) return Error(404, "not_found");
    var item = store.Resolve(team, path ?? "/", out var isRoot);
    if (isRoot) return Results.Json(new { id = (string?)null, isDirectory = true });
    return item is null ? Error(404, "not_found") : Results.Json(new { id = item.Id, isDirectory = item.IsDirectory });
});

app.MapGet("/api/files/{id}/url", (HttpContext ctx, string id) =>
{
    var item = store.Find(G(ctx), id);
    if (item is null) return Error(404, "not_found");
    if (item.IsDirectory || item.Sha256 is null) return Error(400, "not a file");
    var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
    var url = $"{BaseOf(ctx.Request)}/storage/blobs/{item.Sha256}?expires={expires}&sig={Sign("GET", item.Sha256, "", expires)}";
    return Results.Json(new { url });
});

app.MapPost("/api/files/upload-url", (HttpContext ctx, UploadUrlBody body) =>
{
    if (!IsSha256(body.Sha256) || body.Size < 0 || string.IsNullOrEmpty(body.OriginalName))
        return Error(400, "sha256, size and originalName are required");
    string? teamId = store.DefaultTeam(G(ctx));
    if (body.ParentId is not null)
    {
        var parent = store.Find(G(ctx), body.ParentId);
        if (parent is null) return Error(404, "not_found");
        if (!parent.IsDirectory) return Error(400, "parent is not a folder");
        teamId = parent.TeamId;
    }
    var sha = body.Sha256.ToLowerInvariant();
    if (store.HasBlob(sha))
    {
        var existing = teamId is null ? null : store.FindLiveBySha(teamId, sha);
        return Results.Json(new { alreadyExists = true, existingItemId = existing?.Id, uploadUrl = (string?)null, uploadMode = "direct" });
    }
    var size = body.Size.ToString(CultureInfo.InvariantCulture);
    var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
    var uploadUrl = $"{BaseOf(ctx.Request)}/storage/blobs/{sha}?size={size}&expires={expires}&sig={Sign("PUT", sha, size, expires)}";
    return Results.Json(new { alreadyExists = false, existingItemId = (string?)null, uploadUrl, uploadMode = "direct" });
});

app.MapPost("/api/files/confirm", (HttpContext ctx, ConfirmBody body) =>
{
    if (!IsSha256(body.Sha256) || string.IsNullOrEmpty(body.OriginalName))
        return Error(400, "sha256 and originalName are required");
    var sha = body.Sha256.ToLowerInvariant();
    string? teamId = body.TeamId;
    if (body.ParentId is not null)
    {
        var parent = store.Find(G(ctx), body.ParentId);
        if (parent is null) return Error(404, "not_found");
        if (!parent.IsDirectory) return Error(400, "parent is not a folder");
        if (teamId is not null && teamId != parent.TeamId) return Error(400, "parent is in another team");
        teamId = parent.TeamId;
    }
    teamId ??= store.DefaultTeam(G(ctx));
    if (teamId is null || !G(ctx).Has(teamId)) return Error(403, "no access to team");
    var blob = store.GetBlob(sha);
    if (blob is null) return Error(400, "content not uploaded");
    if (body.Size != blob.LongLength) return Error(400, "size does not match the content");
    var (item, created) = store.Confirm(teamId, body.ParentId, body.OriginalName, sha, body.ContentType ?? "application/octet-stream");
    return Results.Json(new { id = item.Id, created });
});

app.MapPost("/api/files/{id}/replace", (HttpContext ctx, string id, ReplaceBody body) =>
{
    var item = store.Find(G(ctx), id);
    if (item is null) return Error(404, "not_found");
    if (item.IsDirectory) return Error(400, "not a file");
    if (!IsSha256(body.Sha256)) return Error(400, "sha256 is required");
    var sha = body.Sha256.ToLowerInvariant();
    var blob = store.GetBlob(sha);
    if (blob is null) return Error(400, "content not uploaded");
    if (body.Size != blob.LongLength) return Error(400, "size does not match the content");
    store.Replace(item, sha, body.ContentType ?? item.ContentType ?? "application/octet-stream");
    return Results.Json(new { id = item.Id, name = item.Name, size = item.Size, sha256 = item.Sha256 });
});

app.MapPost("/api/files/move", (HttpContext ctx, MoveBody body) =>
{
    ItemRec? target = null;
    if (body.TargetFolderId is not null)
    {
        target = store.Find(G(ctx), body.TargetFolderId);
        if (target is null) return Error(404, "not_found");
    }
    var failed = new List<object>();
    foreach (var id in body.Ids ?? new())
    {
        var item = store.Find(G(ctx), id);
        var reason = item is null ? "not_found" : store.Move(item, target);
        if (reason is not null) failed.Add(new { id, reason });
    }
    return Results.Json(failed);
});

app.MapDelete("/api/files/{id}", (HttpContext ctx, string id) =>
{
    var item = store.Find(G(ctx), id);
    if (item is null) return Error(404, "not_found");
    store.Delete(item);
    return Results.NoContent();
});

app.MapMethods("/api/files/{id}", new[] { "PATCH" }, (HttpContext ctx, string id, PatchBody body) =>
{
    var item = store.Find(G(ctx), id);
    if (item is null) return Error(404, "not_found");
    if (string.IsNullOrWhiteSpace(body.Title) || body.Title.Contains('/')) return Error(400, "title is required and has no '/'");
    store.Rename(item, body.Title);
    return Results.NoContent();
});

// ---- content ----

app.MapGet("/storage/blobs/{sha}", (string sha, long expires, string? sig) =>
{
    if (!Verify("GET", sha, "", expires, sig)) return Error(403, "bad or expired signature");
    var blob = store.GetBlob(sha);
    return blob is null ? Error(404, "not_found") : Results.File(blob, "application/octet-stream", enableRangeProcessing: true);
});

app.MapPut("/storage/blobs/{sha}", async (HttpRequest req, string sha, long size, long expires, string? sig) =>
{
    if (!Verify("PUT", sha, size.ToString(CultureInfo.InvariantCulture), expires, sig)) return Error(403, "bad or expired signature");
    using var buffer = new MemoryStream();
    await req.Body.CopyToAsync(buffer);
    if (buffer.Length != size) return Error(400, "size does not match");
    var content = buffer.ToArray();
    if (Convert.ToHexStringLower(SHA256.HashData(content)) != sha) return Error(400, "sha256 does not match the content");
    store.PutBlob(content);
    return Results.Ok();
});

// ---- sign-in ----

app.MapGet("/oauth/authorize", (HttpRequest req) =>
{
    var q = req.Query;
    string? redirectUri = q["redirect_uri"];
    if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
        return Results.Text("redirect_uri must be an http loopback address", statusCode: 400);
    string? state = q["state"];
    string Back(string query) => redirectUri + (redirectUri!.Contains('?') ? "&" : "?") + query
        + (state is null ? "" : "&state=" + Uri.EscapeDataString(state));
    if (q["response_type"] != "code")
        return Results.Redirect(Back("error=unsupported_response_type"));
    string? challenge = q["code_challenge"];
    if (string.IsNullOrEmpty(challenge) || q["code_challenge_method"] != "S256")
        return Results.Redirect(Back("error=invalid_request"));
    var code = store.IssueCode(challenge, redirectUri!);
    return Results.Redirect(Back("code=" + Uri.EscapeDataString(code)));
});

app.MapPost("/oauth/token", async (HttpRequest req, HttpResponse res) =>
{
    res.Headers.CacheControl = "no-store";
    if (!req.HasFormContentType) return Error(400, "invalid_request");
    var form = await req.ReadFormAsync();
    Grants? grants;
    switch (form["grant_type"].ToString())
    {
        case "authorization_code":
            string? code = form["code"], verifier = form["code_verifier"];
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(verifier)) return Error(400, "invalid_request");
            grants = store.RedeemCode(code, verifier, form["redirect_uri"].FirstOrDefault());
            break;
        case "refresh_token":
            string? refresh = form["refresh_token"];
            if (string.IsNullOrEmpty(refresh)) return Error(400, "invalid_request");
            grants = store.SpendRefreshToken(refresh);
            break;
        default:
            return Error(400, "unsupported_grant_type");
    }
    if (grants is null) return Error(400, "invalid_grant");
    var (access, refreshToken) = store.IssueTokens(grants, tokenLifetime);
    return Results.Json(new
    {
        access_token = access,
        token_type = "Bearer",
        expires_in = (int)tokenLifetime.TotalSeconds,
        refresh_token = refreshToken,
    });
});

// ---- test control ----

if (!string.IsNullOrEmpty(adminKey))
{
    app.MapPost("/admin/faults", (HttpRequest req, FaultBody body) =>
    {
        if (req.Headers["X-Admin-Key"] != adminKey) return Error(401, "unauthorized");
        for (var n = 0; n < Math.Max(1, body.Count); n++)
            faults.Enqueue((body.Status, body.PathPrefix ?? "/"));
        return Results.NoContent();
    });
}

app.Run();

static bool IsSha256(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);

internal sealed record UploadUrlBody(string Sha256, long Size, string OriginalName, string? ParentId);
internal sealed record ConfirmBody(string Sha256, string OriginalName, string? ContentType, long Size, string? ParentId, string? TeamId);
internal sealed record ReplaceBody(string Sha256, long Size, string? ContentType);
internal sealed record MoveBody(List<string>? Ids, string? TargetFolderId);
internal sealed record PatchBody(string? Title);
internal sealed record FaultBody(int Status, int Count, string? PathPrefix);
