using NorvoNo.Core.Onboarding;

namespace NorvoNo.Core.Testing;

/// <summary>
/// No-op implementation of <see cref="INestedSyncRootChecker"/> for unit tests.
/// Reports "no nested sync root" which is the success path for normal onboarding.
/// Tests that need to exercise the nested-sync-root abort path can assign their own checker.
/// </summary>
public sealed class NoOpNestedSyncRootChecker : INestedSyncRootChecker
{
    /// <inheritdoc />
    public Task<string?> CheckAsync(string candidatePath, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);
}
