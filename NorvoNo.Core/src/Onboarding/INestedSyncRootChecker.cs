namespace NorvoNo.Core.Onboarding;

/// <summary>
/// Defensive check performed immediately before every
/// <c>CfApi.RegisterSyncRootAsync</c> call (GUI mount, headless mount, auto-remount in
/// <see cref="OnboardingService.MountTeamAsync(string,string?,CancellationToken)"/>, startup namespace
/// repair) so a localPath that somehow contains or sits beneath an already-registered sync
/// root — whether this app's own or another OS sync client's — is refused cleanly with an
/// actionable error, rather than reaching Windows and surfacing as an opaque
/// <c>0x8007017C</c> ("The provider is nesting sync roots").
/// </summary>
public interface INestedSyncRootChecker
{
    /// <summary>
    /// Checks whether <paramref name="candidatePath"/> is the same as, inside, or a
    /// prefix-ancestor of a different already-registered sync root path.
    /// </summary>
    Task<string?> CheckAsync(string candidatePath, CancellationToken ct = default);
}
