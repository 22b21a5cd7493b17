using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Models;
using NorvoNo.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace NorvoNo.Core.Onboarding;

/// <summary>
/// Orchestrates the complete onboarding flow for the NorvoNo sync client.
/// </summary>
/// <remarks>
/// All platform host projects should delegate to this service rather than implementing login/mount logic directly.
/// The service coordinates API, credentials, local state, and OS registration.
/// </remarks>
public sealed class OnboardingService : IOnboardingService
{
    private readonly IEvmetoApi _api;
    private readonly ICredentialStore _credentials;
    private readonly ILocalStore _localStore;
    private readonly IConfigService _config;
    private readonly ISyncRootRegistrar _registrar;
    private readonly ILogger<OnboardingService> _logger;

    // Optional OAuth2 interactive login (browser flow).  May be null when
    // the host project has not configured an OAuth2 endpoint; in that case
    // the browser-based LoginWithBrowserAsync throws InvalidOperationException.
    private readonly IBrowserLoginService? _browserLogin;

    // Serializes read-modify-write access to the shared credential slots, so
    // a token refresh cannot clobber a login (and vice versa) between their
    // read and their write. Defaults to an in-process lock; a host that runs
    // several processes against the same credential store should supply a
    // cross-process implementation.
    private readonly IInterProcessLock _authLock;

    /// <summary>
    /// Initializes a new instance of the <see cref="OnboardingService"/> class.
    /// </summary>
    /// <param name="api">The API client.</param>
    /// <param name="credentials">The credential store.</param>
    /// <param name="localStore">The local state store.</param>
    /// <param name="config">The configuration service.</param>
    /// <param name="registrar">The OS sync root registrar.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="browserLogin">
    /// Optional browser-based OAuth2 login service.  When <c>null</c> (the
    /// default), <see cref="LoginWithBrowserAsync"/> throws
    /// <see cref="InvalidOperationException"/>.
    /// </param>
    /// <param name="authLock">
    /// Optional inter-process lock. When a host runs several processes over
    /// the same credential store, it passes a lock that spans them so they
    /// cannot interleave their reads and writes of the shared credential
    /// slots. The default in-process lock only serializes work within a
    /// single process.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="api"/>, <paramref name="credentials"/>,
    /// <paramref name="localStore"/>, <paramref name="config"/>,
    /// <paramref name="registrar"/>, or <paramref name="logger"/> is null.
    /// </exception>
    public OnboardingService(
        IEvmetoApi api,
        ICredentialStore credentials,
        ILocalStore localStore,
        IConfigService config,
        ISyncRootRegistrar registrar,
        ILogger<OnboardingService> logger,
        IBrowserLoginService? browserLogin = null,
        IInterProcessLock? authLock = null)
    {
        _api         = api         ?? throw new ArgumentNullException(nameof(api));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _localStore  = localStore  ?? throw new ArgumentNullException(nameof(localStore));
        _config      = config      ?? throw new ArgumentNullException(nameof(config));
        _registrar   = registrar   ?? throw new ArgumentNullException(nameof(registrar));
        _logger      = logger      ?? throw new ArgumentNullException(nameof(logger));
        _browserLogin = browserLogin;
        _authLock    = authLock ?? new InProcessInterProcessLock();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Team>> LoginAsync(string apiKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);

        _logger.LogInformation("Attempting login with provided API key");

        // Store the api key as the access credential, then validate it
        // immediately with an API call
        var written = new AuthCredentialSnapshot(apiKey, null, null);

        // Write under the credential lock so a concurrent token refresh
        // cannot interleave with our read and write.
        AuthCredentialSnapshot previous;
        // The read of the old snapshot and the write of the new one must happen under one lock
        // hold. Otherwise a refresh landing between them would be captured as "previous" or
        // overwritten.
        await using (await _authLock.AcquireAsync(ct).ConfigureAwait(false))
        {
            previous = await AuthCredentialSlots.ReadAsync(_credentials, ct).ConfigureAwait(false);
            await AuthCredentialSlots.WriteAsync(_credentials, written, ct).ConfigureAwait(false);
        }

        // Validation runs outside the lock, so other credential users are not blocked on a network
        // round trip. RestoreCredentialAsync must therefore re-check the store before writing
        // back.
        IReadOnlyList<Team> teams;
        try
        {
            // Validate the key and get teams
            teams = await _api.GetTeamsAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A key that fails validation must not stay installed. Restore the
            // previous credential and re-throw unchanged.
            await RestoreCredentialAsync(previous, written).ConfigureAwait(false);
            // Bare throw keeps the original exception and stack trace. Restore failures are
            // swallowed inside RestoreCredentialAsync, so the validation error is the one that
            // surfaces.
            throw;
        }

        _logger.LogInformation("Login successful. {Count} teams available", teams.Count);
        return teams;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Team>> LoginWithBrowserAsync(
        Action<Uri>? onAuthorizationUrl = null,
        CancellationToken ct = default)
    {
        if (_browserLogin is null)
        {
            throw new InvalidOperationException(
                "Browser login is not configured for this client.");
        }

        _logger.LogInformation("Attempting login with browser");

        var tokens = await _browserLogin.AuthenticateAsync(onAuthorizationUrl, ct)
            .ConfigureAwait(false);

        // Persist the token set, stamping ExpiresAt from ExpiresIn.
        DateTimeOffset? expiresAt = tokens.ExpiresIn is { } ttl
            ? DateTimeOffset.UtcNow + ttl
            : null;
        // A missing ExpiresIn leaves ExpiresAt null. For example, ExpiresIn of 3600 seconds gives
        // UtcNow plus one hour.
        var written = new AuthCredentialSnapshot(tokens.AccessToken, tokens.RefreshToken, expiresAt);

        AuthCredentialSnapshot previous;
        await using (await _authLock.AcquireAsync(ct).ConfigureAwait(false))
        {
            previous = await AuthCredentialSlots.ReadAsync(_credentials, ct).ConfigureAwait(false);
            await AuthCredentialSlots.WriteAsync(_credentials, written, ct).ConfigureAwait(false);
        }

        IReadOnlyList<Team> teams;
        try
        {
            teams = await _api.GetTeamsAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // The tokens failed validation: restore rather than leaving a
            // rejected credential installed.
            await RestoreCredentialAsync(previous, written).ConfigureAwait(false);
            throw;
        }

        _logger.LogInformation("Browser login successful. {Count} teams available", teams.Count);
        return teams;
    }

    /// <summary>
    /// Puts back the credential a failed login had replaced, so the rejected
    /// login leaves no trace in the store.
    /// </summary>
    /// <remarks>
    /// Skipped when the store has already moved on (a token refresh completed
    /// between our write and the validation failure): writing the old snapshot
    /// then would clobber that newer token set just to throw it away. Restore
    /// failures are logged, not thrown: the validation error is the one the
    /// caller needs to see.
    /// </remarks>
    private async Task RestoreCredentialAsync(
        AuthCredentialSnapshot previous,
        AuthCredentialSnapshot written)
    {
        try
        {
            // Uses default rather than the caller's token, so a cancelled login still puts back
            // the previous credential instead of leaving the rejected one installed.
            await using (await _authLock.AcquireAsync(default).ConfigureAwait(false))
            {
                var current = await AuthCredentialSlots.ReadAsync(_credentials, default).ConfigureAwait(false);
                // Compares only the access and refresh tokens, not ExpiresAt. Any other writer
                // that installed different tokens since our write counts as a newer credential,
                // and the restore is abandoned.
                if (!string.Equals(current.AccessToken, written.AccessToken, StringComparison.Ordinal)
                    || !string.Equals(current.RefreshToken, written.RefreshToken, StringComparison.Ordinal))
                {
                    _logger.LogInformation(
                        "Not restoring the previous credentials: the store was changed by someone else meanwhile");
                    return;
                }

                await AuthCredentialSlots.WriteAsync(_credentials, previous, default).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not restore the previous credential after a failed sign-in");
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TeamStatus>> GetTeamsWithStatusAsync(CancellationToken ct = default)
    {
        var apiTeams = await _api.GetTeamsAsync(ct).ConfigureAwait(false);
        var localConfigs = await _localStore.GetSyncRootsAsync(ct).ConfigureAwait(false);
        // ToDictionary throws on a duplicate TeamId, so the local store must hold at most one sync
        // root per team.
        var mountedByTeam = localConfigs.ToDictionary(r => r.TeamId);

        return apiTeams.Select(t =>
        {
            mountedByTeam.TryGetValue(t.Id, out var config);
            return new TeamStatus(t, config is not null, config?.LocalPath);
        }).ToArray();
    }

    /// <inheritdoc />
    public async Task<SyncRootConfig> MountTeamAsync(string teamId, string? localPath = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);

        _logger.LogInformation("Mounting team {TeamId}", teamId);

        // Find the team
        var teams = await _api.GetTeamsAsync(ct).ConfigureAwait(false);
        // Ids are compared ordinally and case-sensitively; a team the current credential cannot
        // see is reported as not found.
        var team = teams.FirstOrDefault(t => t.Id == teamId)
                   ?? throw new InvalidOperationException($"Team '{teamId}' not found");

        // Determine local path
        var config = await _config.GetConfigAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(localPath))
        {
            var safeName = SanitizeDirectoryName(team.Name);
            // Only the generated path is de-duplicated; a caller-supplied localPath is passed to
            // the registrar as is.
            localPath = BuildUniqueLocalPath(config.SyncRootBasePath, safeName, team.Id);
        }

        // Register with OS
        var syncRootConfig = await _registrar.RegisterAsync(team, localPath, ct).ConfigureAwait(false);

        // Persist in local store
        await _localStore.UpsertSyncRootAsync(syncRootConfig, ct).ConfigureAwait(false);

        // If the registrar returned a NamespaceClsid, persist it immediately
        // so that LogoutAsync / UnmountTeamAsync can find and clean up the
        // CLSID key.
        if (syncRootConfig.NamespaceClsid is { } clsid)
        {
            // Runs after the upsert, so the row this updates already exists.
            await _localStore.SetNamespaceClsidAsync(teamId, clsid, ct).ConfigureAwait(false);
        }

        // The gauge moves only after registration and persistence succeed. A failure earlier
        // leaves the count unchanged.
        EvmetoMetrics.MountedTeams.Add(1);

        _logger.LogInformation("Team {TeamId} mounted at {PathHash}",
            teamId,
            TelemetryPii.SanitizePath(localPath));
        return syncRootConfig;
    }

    /// <inheritdoc />
    public async Task UnmountTeamAsync(string teamId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);

        _logger.LogInformation("Unmounting team {TeamId}", teamId);

        var roots = await _localStore.GetSyncRootsAsync(ct).ConfigureAwait(false);
        var root = roots.FirstOrDefault(r => r.TeamId == teamId)
                   ?? throw new InvalidOperationException($"Team '{teamId}' is not mounted");

        // Unregister from OS
        await _registrar.UnregisterAsync(root.SyncRootId, root.NamespaceClsid, ct).ConfigureAwait(false);

        // Remove from local store
        await _localStore.RemoveSyncRootAsync(teamId, ct).ConfigureAwait(false);

        EvmetoMetrics.MountedTeams.Add(-1);

        _logger.LogInformation("Team {TeamId} unmounted", teamId);
    }

    /// <inheritdoc />
    public async Task<OnboardingStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // Signed in means a credential is stored (login does not write the configuration, so
        // whether a configuration exists cannot tell).
        if (await _credentials.GetApiKeyAsync(ICredentialStore.DefaultApiKeyId, ct).ConfigureAwait(false) is null)
        {
            return new OnboardingStatus(false, 0, Array.Empty<TeamStatus>());
        }

        // Try to get teams (validates credentials)
        try
        {
            var teams = await GetTeamsWithStatusAsync(ct).ConfigureAwait(false);
            var mountedCount = teams.Count(t => t.IsMounted);
            return new OnboardingStatus(true, mountedCount, teams);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not fetch teams for status check");
            var localConfigs = await _localStore.GetSyncRootsAsync(ct).ConfigureAwait(false);
            // With teams unavailable, the mounted count falls back to the number of local sync
            // roots and the team list is empty.
            return new OnboardingStatus(true, localConfigs.Count, Array.Empty<TeamStatus>());
        }
    }

    /// <inheritdoc />
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Logging out - unmounting all teams");

        var roots = await _localStore.GetSyncRootsAsync(ct).ConfigureAwait(false);
        // Each root is handled on its own: one failure is logged and skipped so the others are
        // still unmounted and the credentials still get cleared.
        foreach (var root in roots)
        {
            try
            {
                await _registrar.UnregisterAsync(root.SyncRootId, root.NamespaceClsid, ct).ConfigureAwait(false);
                await _localStore.RemoveSyncRootAsync(root.TeamId, ct).ConfigureAwait(false);
                EvmetoMetrics.MountedTeams.Add(-1);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error unmounting team {TeamId} during logout", root.TeamId);
            }
        }

        // Cleared under the same lock as logins and refreshes, so a concurrent refresh cannot
        // write tokens back after the clear.
        await using (await _authLock.AcquireAsync(ct).ConfigureAwait(false))
        {
            await AuthCredentialSlots.ClearAsync(_credentials, ct).ConfigureAwait(false);
        }
        _logger.LogInformation("Logout complete");
    }

    /// <inheritdoc />
    public async Task RetrofitNamespaceClsidsAsync(CancellationToken ct = default)
    {
        // Roots that do not yet have a CLSID stored
        var rootsWithoutClsid = (await _localStore.GetSyncRootsAsync(ct).ConfigureAwait(false))
            .Where(r => r.NamespaceClsid is null)
            .ToList();

        if (rootsWithoutClsid.Count == 0)
        {
            return;
        }

        // Ask the registrar to scan HKCU for all Evmeto CLSID entries
        var clsidMap = _registrar.FindAllEvmetoClsids(); // keyed by DisplayName

        if (clsidMap.Count == 0)
        {
            _logger.LogDebug("RetrofitNamespaceClsids: no Evmeto CLSID entries found in HKCU");
            return;
        }

        foreach (var root in rootsWithoutClsid)
        {
            // Matches on the registry display name built from the stored TeamName. A team renamed
            // since mounting will not match and stays without a CLSID.
            var expectedDisplayName = $"Evmeto - {root.TeamName}";
            if (clsidMap.TryGetValue(expectedDisplayName, out var clsid))
            {
                await _localStore.SetNamespaceClsidAsync(root.TeamId, clsid, ct).ConfigureAwait(false);
                _logger.LogInformation(
                    "Retrofit: stored namespace CLSID {Clsid} for team {TeamId} ({TeamName})",
                    clsid, root.TeamId, root.TeamName);
            }
            else
            {
                _logger.LogDebug(
                    "Retrofit: no HKCU CLSID found for team {TeamId} ({TeamName}) - may not be mounted",
                    root.TeamId, root.TeamName);
            }
        }
    }

    /// <summary>
    /// Picks the local path for a team that was not given an explicit one,
    /// adding a suffix derived from the team id when the bare team name is
    /// already taken by a directory under the same root.
    /// </summary>
    /// <remarks>
    /// Deriving the suffix from the id keeps the choice deterministic.
    /// Extracted so the collision branch, which otherwise only runs against
    /// a real filesystem, can be unit tested.
    /// </remarks>
    internal static string BuildUniqueLocalPath(string basePath, string sanitizedTeamName, string teamId)
    {
        var candidate = Path.Combine(basePath, sanitizedTeamName);
        // Only an existing directory counts as taken. A file with the same name does not trigger
        // the suffix.
        if (!Directory.Exists(candidate))
        {
            return candidate;
        }

        // Takes at most the first 8 id characters. For example, id "a1b2c3d4e5f6" and name "Docs"
        // give "Docs_a1b2c3d4". The suffixed path is not re-checked and may exist too.
        var tag = teamId.Length > 8 ? teamId[..8] : teamId;
        tag = new string(tag.ToCharArray().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(basePath, $"{sanitizedTeamName}_{tag}");
    }

    private static string SanitizeDirectoryName(string name)
    {
        // Remove invalid path chars
        var invalid = new HashSet<char>("<>:\"/\\|?*".ToCharArray());
        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Replaces the reserved characters and control characters below 32 with '_'. A name
            // made only of dots or spaces trims to an empty string, which combines to the base
            // path itself.
            if (invalid.Contains(chars[i]) || chars[i] < 32)
            {
                chars[i] = '_';
            }
        }
        // Trailing dots and spaces are removed after replacement. For example, "Team: A. " becomes
        // "Team_ A".
        return new string(chars).TrimEnd('.', ' ');
    }
}
