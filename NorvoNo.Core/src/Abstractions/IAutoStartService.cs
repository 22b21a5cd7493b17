namespace NorvoNo.Core.Abstractions;

/// <summary>
/// Controls whether the NorvoNo tray application launches when the user signs in to
/// Windows. Implementations translate between Windows' per-user autostart mechanism and the
/// <see cref="AutoStartState"/> the UI works with.
/// </summary>
public interface IAutoStartService
{
    /// <summary>
    /// Reads the current autostart state directly from the OS mechanism. Safe to call off the
    /// UI thread. Never reports "enabled" unless the registered command would still launch
    /// this application's own executable.
    /// </summary>
    Task<AutoStartState> GetStateAsync(CancellationToken ct = default);

    /// <summary>
    /// Registers the application to launch at sign-in and returns the resulting state
    /// (normally <see cref="AutoStartState.Enabled"/>, or
    /// <see cref="AutoStartState.EnabledByPolicy"/> if a startup policy owns the entry).
    /// </summary>
    /// <exception cref="InvalidOperationException">The running assembly has no resolvable file path.</exception>
    /// <exception cref="IOException">Writing the autostart registration failed (permissions, disk, etc.).</exception>
    Task<AutoStartState> EnableAsync(CancellationToken ct = default);

    /// <summary>
    /// Removes the self-managed autostart registration. Has no effect on — and never removes —
    /// a policy-managed entry; use <see cref="GetStateAsync"/> afterwards to observe whether
    /// launch-at-sign-in remains active (now owned by the startup policy).
    /// </summary>
    /// <exception cref="IOException">Deleting the autostart registration failed (permissions, disk, etc.).</exception>
    Task DisableAsync(CancellationToken ct = default);
}
