using System.IO;
using Microsoft.Extensions.Logging;

namespace NorvoNo.UI.Services;

/// <summary>
/// Lets one copy of the tray app run per user: the copy that holds the lock file in the per-user
/// app-data folder open, unshared, is the running one. The lock is released on Dispose, or by the
/// system when the process ends.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string LockFileName = "NorvoNo.UI.lock";

    private readonly string _lockPath;
    private readonly ILogger<SingleInstanceGuard> _logger;
    private FileStream? _lock;

    public SingleInstanceGuard(string appDataPath, ILogger<SingleInstanceGuard> logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(appDataPath);
        _lockPath = Path.Combine(appDataPath, LockFileName);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// True when this copy now holds the lock (or already did); false when another copy holds it.
    /// </summary>
    public bool TryAcquire()
    {
        if (_lock is not null)
        {
            return true;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_lockPath)!);
            _lock = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _logger.LogInformation("Single-instance lock acquired");
            return true;
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Another instance holds the single-instance lock");
            return false;
        }
    }

    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
    }
}
