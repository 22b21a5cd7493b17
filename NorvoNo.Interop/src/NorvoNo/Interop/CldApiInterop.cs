namespace NorvoNo.Interop;

/// <summary>
/// Managed wrapper around the Windows Cloud Files (CLD) API for placeholder file operations.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class CldApiInterop : IDisposable
{
    private bool _connected;

    /// <summary>
    /// Disconnects from the sync root, releasing the Cloud Files API connection.
    /// </summary>
    public void Disconnect()
    {
        // Early return makes repeated Disconnect and Dispose calls no-ops once the connection is
        // already closed.
        if (!_connected)
            return;

        // Cleared so a later Dispose does nothing.
        _connected = false;
    }

    public void Dispose()
    {
        Disconnect();
    }
}
