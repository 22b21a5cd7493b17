// Stand-in for the Evmeto server's database and file storage: teams, items, content blobs, API
// keys and issued tokens, all in memory, seeded from a JSON file at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvmetoServer;

public sealed record TeamRec(string Id, string Name, bool IsPersonal);

public sealed class ItemRec
{
    public required string Id { get; init; }
    public required string TeamId { get; init; }
    public string? ParentId { get; set; }
    public required string Name { get; set; }
    public bool IsDirectory { get; init; }
    public long Size { get; set; }
    public string? Sha256 { get; set; }
    public string? ContentType { get; set; }
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Updated { get; set; }
    public DateTimeOffset? Deleted { get; set; }
}

/// <summary>What a caller may see: team id → role, in seed order.</summary>
public sealed record Grants(IReadOnlyList<KeyValuePair<string, string>> Teams)
{
    public bool Has(string teamId) => Teams.Any(t => t.Key == teamId);
}

/// <summary>One change to an item, handed to the realtime publisher.</summary>
public sealed record ItemChange(string Action, ItemRec Snapshot);

public sealed class Store
{
    private readonly object _gate = new();
    private readonly List<TeamRec> _teams = new();
    private readonly Dictionary<string, ItemRec> _items = new();
    private readonly Dictionary<string, byte[]> _blobs = new();
    private readonly Dictionary<string, Grants> _apiKeys = new();
    private readonly Dictionary<string, (Grants Grants, DateTimeOffset ExpiresAt)> _accessTokens = new();
    private readonly Dictionary<string, Grants> _refreshTokens = new();
    private readonly Dictionary<string, (string Challenge, string RedirectUri, DateTimeOffset ExpiresAt, Grants Grants)> _codes = new();
    private DateTimeOffset _lastStamp = DateTimeOffset.MinValue;

    public Grants SignInGrants { get; private set; } = new(Array.Empty<KeyValuePair<string, string>>());

    /// <summary>Raised (under the store's lock, in order) after every change to an item.</summary>
    public event Action<ItemChange>? Changed;

    // ---- seed ----

    public void LoadSeed(string path)
    {
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("empty seed file");
        lock (_gate)
        {
            foreach (var t in seed.Teams)
            {
                _teams.Add(new TeamRec(t.Id, t.Name, t.IsPersonal));
                foreach (var i in t.Items ?? new())
                    AddSeedItem(t.Id, null, i);
            }
            foreach (var k in seed.ApiKeys)
                _apiKeys[k.Key] = new Grants(k.Teams.ToList());
            // Browser sign-in approves as the owner of the first API key.
            if (seed.ApiKeys.Count > 0)
                SignInGrants = _apiKeys[seed.ApiKeys[0].Key];
        }
    }

    private void AddSeedItem(string teamId, string? parentId, SeedItem s)
    {
        var isDir = s.Children is not null || s.IsDirectory;
        byte[]? content = isDir ? null
            : s.ContentBase64 is not null ? Convert.FromBase64String(s.ContentBase64)
            : Encoding.UTF8.GetBytes(s.Content ?? string.Empty);
        var sha = content is null ? null : PutBlobLocked(content);
        var now = NextStampLocked();
        var item = new ItemRec
        {
            Id = s.Id ?? NewId("itm"),
            TeamId = teamId,
            ParentId = parentId,
            Name = s.Name,
            IsDirectory = isDir,
            Size = content?.LongLength ?? 0,
            Sha256 = sha,
            ContentType = isDir ? null : s.ContentType ?? "application/octet-stream",
            Created = now,
            Updated = now,
        };
        _items[item.Id] = item;
        foreach (var c in s.Children ?? new())
            AddSeedItem(teamId, item.Id, c);
    }

    // ---- callers ----

    public Grants? Authenticate(string bearer)
    {
        lock (_gate)
        {
            if (_apiKeys.TryGetValue(bearer, out var g))
                return g;
            if (_accessTokens.TryGetValue(bearer, out var t) && t.ExpiresAt > DateTimeOffset.UtcNow)
                return t.Grants;
            return null;
        }
    }

    public IReadOnlyList<(TeamRec Team, string Role)> TeamsOf(Grants grants)
    {
        lock (_gate)
            return grants.Teams
                .Select(g => (Team: _teams.FirstOrDefault(t => t.Id == g.Key), Role: g.Value))
                .Where(x => x.Team is not null)
                .Select(x => (x.Team!, x.Role))
                .ToList();
    }

    /// <summary>The team path-based calls address: the caller's personal team, else its first.</summary>
    public string? DefaultTeam(Grants grants)
    {
        var teams = TeamsOf(grants);
        return (teams.FirstOrDefault(t => t.Team.IsPersonal).Team ?? teams.FirstOrDefault().Team)?.Id;
    }

    // ---- items ----

    /// <summary>A live (not deleted) item the caller may see, or null.</summary>
    public ItemRec? Find(Grants grants, string id)
    {
        lock (_gate)
            return _items.TryGetValue(id, out var i) && i.Deleted is null && grants.Has(i.TeamId) ? i : null;
    }

    public List<ItemRec> Children(string teamId, string? parentId)
    {
        lock (_gate)
            return _items.Values
                .Where(i => i.TeamId == teamId && i.ParentId == parentId && i.Deleted is null)
                .OrderBy(i => i.Created).Select(Copy).ToList();
    }

    /// <summary>Walks "/a/b" from the team root; null when a segment is missing.</summary>
    public ItemRec? Resolve(string teamId, string path, out bool isRoot)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        isRoot = segments.Length == 0;
        ItemRec? current = null;
        lock (_gate)
        {
            foreach (var seg in segments)
            {
                if (current is { IsDirectory: false })
                    return null;
                var parentId = current?.Id;
                current = _items.Values
                    .Where(i => i.TeamId == teamId && i.ParentId == parentId && i.Deleted is null && i.Name == seg)
                    .OrderBy(i => i.Created).FirstOrDefault();
                if (current is null)
                    return null;
            }
        }
        return current;
    }

    /// <summary>Items of a team changed after <paramref name="since"/>, oldest change first.</summary>
    public (List<ItemRec> Page, bool HasMore) Delta(string teamId, DateTimeOffset? since, int limit)
    {
        lock (_gate)
        {
            var changed = _items.Values
                .Where(i => i.TeamId == teamId && (since is null || i.Updated > since))
                .OrderBy(i => i.Updated).ToList();
            return (changed.Take(limit).Select(Copy).ToList(), changed.Count > limit);
        }
    }

    public ItemRec? FindLiveBySha(string teamId, string sha)
    {
        lock (_gate)
            return _items.Values.Where(i => i.TeamId == teamId && i.Deleted is null && i.Sha256 == sha)
                .OrderBy(i => i.Created).FirstOrDefault();
    }

    /// <summary>Creates a file item over held content, or returns the live item it matches.</summary>
    public (ItemRec Item, bool Created) Confirm(string teamId, string? parentId, string name, string sha, string contentType)
    {
        lock (_gate)
        {
            var existing = _items.Values.FirstOrDefault(i => i.TeamId == teamId && i.ParentId == parentId
                && i.Deleted is null && !i.IsDirectory && i.Name == name && i.Sha256 == sha);
            if (existing is not null)
                return (existing, false);
            var now = NextStampLocked();
            var item = new ItemRec
            {
                Id = NewId("itm"), TeamId = teamId, ParentId = parentId, Name = name, IsDirectory = false,
                Size = _blobs[sha].LongLength, Sha256 = sha, ContentType = contentType, Created = now, Updated = now,
            };
            _items[item.Id] = item;
            Raise("insert", item);
            return (item, true);
        }
    }

    public void Replace(ItemRec item, string sha, string contentType)
    {
        lock (_gate)
        {
            item.Sha256 = sha;
            item.Size = _blobs[sha].LongLength;
            item.ContentType = contentType;
            item.Updated = NextStampLocked();
            Raise("update", item);
        }
    }

    public void Rename(ItemRec item, string title)
    {
        lock (_gate)
        {
            item.Name = title;
            item.Updated = NextStampLocked();
            Raise("update", item);
        }
    }

    /// <summary>Null on success, else the reason the move is refused.</summary>
    public string? Move(ItemRec item, ItemRec? target)
    {
        lock (_gate)
        {
            if (target is not null)
            {
                if (!target.IsDirectory) return "target_not_folder";
                if (target.TeamId != item.TeamId) return "other_team";
                for (var p = target; p is not null; p = p.ParentId is null ? null : _items[p.ParentId])
                    if (p.Id == item.Id) return "into_itself";
            }
            item.ParentId = target?.Id;
            item.Updated = NextStampLocked();
            Raise("update", item);
            return null;
        }
    }

    /// <summary>Soft delete: the item and everything under it get a deleted time, deepest first.</summary>
    public void Delete(ItemRec item)
    {
        lock (_gate)
        {
            foreach (var child in _items.Values.Where(i => i.ParentId == item.Id && i.Deleted is null).ToList())
                Delete(child);
            var now = NextStampLocked();
            item.Deleted = now;
            item.Updated = now;
            Raise("delete", item);
        }
    }

    // ---- content ----

    public bool HasBlob(string sha) { lock (_gate) return _blobs.ContainsKey(sha); }

    public byte[]? GetBlob(string sha) { lock (_gate) return _blobs.GetValueOrDefault(sha); }

    public string PutBlob(byte[] content) { lock (_gate) return PutBlobLocked(content); }

    private string PutBlobLocked(byte[] content)
    {
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        _blobs[sha] = content;
        return sha;
    }

    // ---- sign-in ----

    public string IssueCode(string challenge, string redirectUri)
    {
        lock (_gate)
        {
            var code = NewSecret();
            _codes[code] = (challenge, redirectUri, DateTimeOffset.UtcNow.AddMinutes(5), SignInGrants);
            return code;
        }
    }

    /// <summary>Spends the code; null unless it exists, is fresh, and verifier and redirect match.</summary>
    public Grants? RedeemCode(string code, string verifier, string? redirectUri)
    {
        lock (_gate)
        {
            if (!_codes.Remove(code, out var c) || c.ExpiresAt < DateTimeOffset.UtcNow)
                return null;
            var expected = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(c.Challenge)))
                return null;
            if (redirectUri is not null && redirectUri != c.RedirectUri)
                return null;
            return c.Grants;
        }
    }

    /// <summary>Spends a refresh token; null when it is unknown or already spent.</summary>
    public Grants? SpendRefreshToken(string refreshToken)
    {
        lock (_gate)
            return _refreshTokens.Remove(refreshToken, out var g) ? g : null;
    }

    public (string Access, string Refresh) IssueTokens(Grants grants, TimeSpan lifetime)
    {
        lock (_gate)
        {
            var access = "at_" + NewSecret();
            var refresh = "rt_" + NewSecret();
            _accessTokens[access] = (grants, DateTimeOffset.UtcNow + lifetime);
            _refreshTokens[refresh] = grants;
            return (access, refresh);
        }
    }

    // ---- helpers ----

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string NewId(string prefix) => prefix + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    /// <summary>Strictly increasing change times, so a delta cursor never splits equal times.</summary>
    private DateTimeOffset NextStampLocked()
    {
        var now = DateTimeOffset.UtcNow;
        _lastStamp = now > _lastStamp ? now : _lastStamp.AddTicks(1);
        return _lastStamp;
    }

    private void Raise(string action, ItemRec item) => Changed?.Invoke(new ItemChange(action, Copy(item)));

    private static ItemRec Copy(ItemRec i) => new()
    {
        Id = i.Id, TeamId = i.TeamId, ParentId = i.ParentId, Name = i.Name, IsDirectory = i.IsDirectory, Size = i.Size,
        Sha256 = i.Sha256, ContentType = i.ContentType, Created = i.Created, Updated = i.Updated, Deleted = i.Deleted,
    };

    private sealed record SeedFile(List<SeedTeam> Teams, List<SeedKey> ApiKeys);

    private sealed record SeedTeam(string Id, string Name, bool IsPersonal, List<SeedItem>? Items);

    private sealed record SeedKey(string Key, Dictionary<string, string> Teams);

    private sealed record SeedItem(
        string Name,
        string? Id,
        bool IsDirectory,
        List<SeedItem>? Children,
        string? Content,
        string? ContentBase64,
        string? ContentType);
}
