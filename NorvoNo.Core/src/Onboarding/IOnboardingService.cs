using NorvoNo.Core.Models;

namespace NorvoNo.Core.Onboarding;

public interface IOnboardingService
{
    /// <summary>
    /// Signs in with a pasted API key and returns the teams that key can access.
    /// </summary>
    Task<IReadOnlyList<Team>> LoginAsync(string apiKey, CancellationToken ct = default);

    /// <summary>
    /// Same
    /// post-login reconciliation as <see cref="LoginAsync"/> — persists the refreshed account
    /// list before the caller mounts anything — but signs in via the loopback browser (PKCE)
    /// flow instead of a pasted API key. Throws
    /// <see cref="NorvoNo.Core.Auth.BrowserLoginException"/> (carrying a classified
    /// <see cref="NorvoNo.Core.Auth.BrowserLoginFailure"/>) on any browser-flow failure,
    /// ahead of any account being saved or mounted — the API-key <see cref="LoginAsync"/> path
    /// above is deliberately left on its own, separately-worded reject-and-suppress-on-refresh
    /// behavior, untouched by this change. See
    /// <see cref="NorvoNo.Core.Auth.IBrowserLoginService.AuthenticateAsync"/> for
    /// <paramref name="onAuthorizationUrl"/>.
    /// </summary>
    Task<IReadOnlyList<Team>> LoginWithBrowserAsync(Action<Uri>? onAuthorizationUrl = null, CancellationToken ct = default);
    /// <summary>
    /// When localPath is null a default folder is chosen; the nested sync root check runs first, so
    /// overlapping paths are refused before Windows is called.
    /// </summary>
    Task<SyncRootConfig> MountTeamAsync(string teamId, string? localPath = null, CancellationToken ct = default);
    /// <summary>
    /// Unmounting removes one team's sync root and leaves the others and the sign-in in place.
    /// </summary>
    Task UnmountTeamAsync(string teamId, CancellationToken ct = default);
    Task<IReadOnlyList<TeamStatus>> GetTeamsWithStatusAsync(CancellationToken ct = default);
    Task<OnboardingStatus> GetStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// Signing out ends the session as a whole, unlike UnmountTeamAsync, which affects one team.
    /// </summary>
    Task LogoutAsync(CancellationToken ct = default);

    /// <summary>
    /// Best-effort, independent of repopulating local.db from an interrupted CfApi registration
    /// is (see GuiOnboardingCoordinator.AttemptRecoveryAsync): walks every
    /// <c>HKCU\Software\Classes\CLSID\{guid}</c> whose <c>InprocServer32</c> default points at
    /// this app and updates that CLSID's reported name to the canonical
    /// <c>"NorvoNo - @NorvoNo.ProfileVersion,style://{versionId}/{teamId}/Files"</c>/<c>"NorvoNo - @NorvoNo.Format,style://format-v2/{teamId}/Files"</c>
    /// format (upgrading any legacy <c>"NorvoNo"</c>/<c>"NorvoNo ({teamId})"</c> name
    /// left by a pre-rename build), never its GUID or <c>InprocServer32</c> path. Clears Explorer's
    /// shell-name/namespace caches only when something actually was stale. Safe to run concurrently
    /// with the user's non-elevated Explorer — see the implementation's lock-free-read notes. Run
    /// unconditionally at actual app startup (<c>App.OnStartup</c>), before login,
    /// since it depends only on local.db + registry state. Safe to re-run — the first cycle
    /// correcting every existing wrong "NorvoNo"/"NorvoNo ({teamId})"/pre-rename
    /// "NorvoNo (Files)" name also fires the concerted shell-update broadcast (see
    /// ClearExplorerNamespaceCachesAsync), so the migration doesn't wait on the often-unreliable
    /// Explorer-namespace-cache cycle alone.
    /// </summary>
    Task RetrofitNamespaceClsidsAsync(CancellationToken ct = default);
}
