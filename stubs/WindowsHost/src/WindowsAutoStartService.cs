// Stands in for Windows: the per-user start-at-login entry (the HKCU Run value "NorvoNo") is an
// XDG autostart file, ~/.config/autostart/NorvoNo.desktop, whose Exec runs the executable with
// --minimized.
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Abstractions;

namespace NorvoNo.Interop;

public sealed class WindowsAutoStartService : IAutoStartService
{
    private const string EntryName = "NorvoNo";

    private readonly IPackageDetector _packageDetector;
    private readonly string _uiExecutablePath;
    private readonly ILogger<WindowsAutoStartService> _logger;

    public WindowsAutoStartService(
        IPackageDetector packageDetector,
        string uiExecutablePath,
        ILogger<WindowsAutoStartService> logger)
    {
        _packageDetector = packageDetector ?? throw new ArgumentNullException(nameof(packageDetector));
        if (string.IsNullOrWhiteSpace(uiExecutablePath))
        {
            throw new ArgumentException("UI executable path must not be empty.", nameof(uiExecutablePath));
        }
        _uiExecutablePath = uiExecutablePath;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private static string EntryPath
    {
        get
        {
            var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(configHome))
                configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(configHome, "autostart", EntryName + ".desktop");
        }
    }

    public Task<AutoStartState> GetStateAsync(CancellationToken ct = default)
    {
        // No packaged start-up task exists here.
        if (_packageDetector.IsPackaged) return Task.FromResult(AutoStartState.NotSupported);
        // An entry counts only while its command still starts this executable.
        var path = EntryPath;
        // Only a line exactly equal to "Exec=" plus this executable's command counts; keys such as
        // Hidden or X-GNOME-Autostart-enabled are not read, so an entry switched off through them
        // still reads as Enabled.
        var enabled = File.Exists(path)
            && File.ReadLines(path).Any(line => line == "Exec=" + Command);
        return Task.FromResult(enabled ? AutoStartState.Enabled : AutoStartState.Disabled);
    }

    private string Command => $"\"{_uiExecutablePath}\" --minimized";

    public async Task<AutoStartState> EnableAsync(CancellationToken ct = default)
    {
        if (_packageDetector.IsPackaged) return AutoStartState.NotSupported;

        var path = EntryPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path,
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            $"Name={EntryName}\n" +
            $"Exec={Command}\n" +
            "X-GNOME-Autostart-enabled=true\n", ct).ConfigureAwait(false);
        _logger.LogInformation("Auto-start enabled via {Entry}: {ExePath}", path, _uiExecutablePath);
        return AutoStartState.Enabled;
    }

    public Task DisableAsync(CancellationToken ct = default)
    {
        if (_packageDetector.IsPackaged) return Task.CompletedTask;

        var path = EntryPath;
        if (File.Exists(path))
        {
            File.Delete(path);
            _logger.LogInformation("Auto-start disabled ({Entry} removed)", path);
        }
        return Task.CompletedTask;
    }
}
