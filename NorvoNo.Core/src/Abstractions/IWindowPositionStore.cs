namespace NorvoNo.Core.Abstractions;

/// <summary>
/// Persists the last-known on-screen position of the always-on-top desktop widget so it
/// reappears where the user left it to the pixel — across restarts and across display-layout
/// changes — rather than being re-derived from a coarse corner anchor that silently snaps back
/// to bottom-right on a different monitor/DPI/taskbar arrangement.
/// </summary>
public interface IWindowPositionStore
{
    /// <summary>
    /// Returns the last saved widget position (WPF device-independent units, the same space as
    /// Window.Left/Top), or null if none has been saved yet. The caller owns sanity-checking
    /// the result against the current virtual screen — this method only reads what was stored.
    /// </summary>
    Task<(double Left, double Top)?> LoadAsync(CancellationToken ct = default);

    /// <summary>
    /// Stores coordinates in the same device-independent units LoadAsync returns, with no clamping
    /// to any screen.
    /// </summary>
    Task SaveAsync(double left, double top, CancellationToken ct = default);
}
