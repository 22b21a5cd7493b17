using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Telemetry;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Provider;

namespace NorvoNo.Interop;

/// <summary>
/// Windows implementation of <see cref="ISyncRootRegistrar"/> using
/// <see cref="StorageProviderSyncRootManager"/>.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class SyncRootRegistrar : ISyncRootRegistrar
{
    private const string HkcuClsidRoot = @"Software\Classes\CLSID";
    private const string HkcuNameSpaceRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace";
    private readonly IConfigService _config;
    private readonly ILogger<SyncRootRegistrar> _logger;

    /// <summary>
    /// Initialises a new <see cref="SyncRootRegistrar"/>.
    /// </summary>
    /// <param name="config">Service used to read the client instance ID for sync root ID derivation.</param>
    /// <param name="logger">Logger for the registrar.</param>
    public SyncRootRegistrar(IConfigService config, ILogger<SyncRootRegistrar> logger)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Registers a sync root for the specified team at the given local path.
    /// Creates the local directory if it does not exist.
    /// </summary>
    /// <param name="team">Team to register. Must have a non-empty <see cref="Team.Id"/> and <see cref="Team.Name"/>.</param>
    /// <param name="localPath">Local filesystem path to use as the sync root.</param>
    /// <param name="ct">Token to cancel the operation.</param>
    /// <returns>The sync root configuration for the registered team.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="team"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="localPath"/> is null, empty, or whitespace.</exception>
    public async Task<SyncRootConfig> RegisterAsync(
        Team team,
        string localPath,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(team);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        // The folder must exist before StorageFolder.GetFolderFromPathAsync, which cannot resolve
        // a missing path; CreateDirectory is a no-op when it already exists.
        Directory.CreateDirectory(localPath);
        _logger.LogDebug("Sync root directory ensured: {PathHash}", TelemetryPii.SanitizePath(localPath));

        var appConfig = await _config.GetConfigAsync(ct).ConfigureAwait(false);
        // The sync root ID is derived from the app config together with the team ID, so
        // re-registering the same team on the same client yields the same ID.
        var syncRootId = SyncRootIdBuilder.Build(appConfig, team.Id);

        _logger.LogInformation("Registering sync root {SyncRootId} at {PathHash}", syncRootId, TelemetryPii.SanitizePath(localPath));

        var storageFolder = await StorageFolder.GetFolderFromPathAsync(localPath).AsTask();

        // The context blob travels with the registration; the "v" field versions the payload shape
        // so readers can tell formats apart if fields are added later.
        var contextPayload = JsonSerializer.Serialize(
            new { teamId = team.Id, clientInstanceId = appConfig.ClientInstanceId, v = 1 }
        );
        var contextBuffer = CryptographicBuffer.ConvertStringToBinary(
            contextPayload,
            BinaryStringEncoding.Utf8
        );

        // This exact string is what FindNamespaceClsid matches below, and FindAllEvmetoClsids
        // relies on the "Evmeto - " prefix, so a change here must be mirrored in both.
        var displayName = $"Evmeto - {team.Name}";

        var info = new StorageProviderSyncRootInfo
        {
            Id = syncRootId,
            Path = storageFolder,
            DisplayNameResource = displayName,
            IconResource = EnsureIconOnDisk(),
            HydrationPolicy = StorageProviderHydrationPolicy.Progressive,
            HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.AutoDehydrationAllowed,
            PopulationPolicy = StorageProviderPopulationPolicy.Full,
            AllowPinning = true,
            InSyncPolicy = StorageProviderInSyncPolicy.Default,
            Version = "1.0.0",
            ShowSiblingsAsGroup = false,
            HardlinkPolicy = StorageProviderHardlinkPolicy.None,
            ProtectionMode = StorageProviderProtectionMode.Unknown,
            Context = contextBuffer,
        };

        // Registration is what makes Explorer write the per-user CLSID entry, so the namespace
        // lookup must come after this call.
        StorageProviderSyncRootManager.Register(info);
        _logger.LogInformation("Sync root {SyncRootId} registered successfully", syncRootId);

        // Lookup is by display name, so two teams with the same name would resolve to whichever
        // CLSID the enumeration meets first.
        var namespaceClsid = FindNamespaceClsid(displayName);
        if (namespaceClsid is not null)
        {
            _logger.LogDebug("Discovered namespace CLSID {Clsid} for sync root {SyncRootId}", namespaceClsid, syncRootId);
        }
        else
        {
            // A missing CLSID is not fatal; registration still succeeded and the config carries a
            // null NamespaceClsid.
            _logger.LogWarning("Could not discover namespace CLSID for sync root {SyncRootId} - orphaned entries may remain after unmount", syncRootId);
        }

        return new SyncRootConfig(
            TeamId: team.Id,
            TeamName: team.Name,
            LocalPath: localPath,
            SyncRootId: syncRootId,
            LastSyncCursor: null,
            Enabled: true,
            NamespaceClsid: namespaceClsid
        );
    }

    /// <summary>
    /// Unregisters a previously registered sync root and optionally removes its namespace CLSID subtree.
    /// </summary>
    /// <param name="syncRootId">Identifier of the sync root to remove.</param>
    /// <param name="namespaceClsid">Optional namespace CLSID to clean up after unregistration.</param>
    /// <param name="ct">Token to cancel the operation.</param>
    /// <exception cref="ArgumentException"><paramref name="syncRootId"/> is null, empty, or whitespace.</exception>
    public Task UnregisterAsync(
        string syncRootId,
        string? namespaceClsid = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(syncRootId);

        _logger.LogInformation("Unregistering sync root {SyncRootId}", syncRootId);

        // Unregistering an unknown root is treated as success, so repeated or partial unmounts
        // stay idempotent; other COM failures propagate.
        try
        {
            StorageProviderSyncRootManager.Unregister(syncRootId);
            _logger.LogInformation("Sync root {SyncRootId} unregistered", syncRootId);
        }
        catch (Exception ex) when (IsNotFoundError(ex))
        {
            _logger.LogDebug("Sync root {SyncRootId} was not registered (unregister no-op)", syncRootId);
        }

        // CLSID cleanup runs even when the root was already gone, so leftover shell entries from
        // an earlier run are still removed.
        if (!string.IsNullOrEmpty(namespaceClsid))
        {
            CleanupNamespaceClsid(namespaceClsid, syncRootId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the IDs of all sync roots currently registered with Windows.
    /// </summary>
    /// <param name="ct">Token to cancel the operation.</param>
    public Task<IReadOnlyList<string>> GetRegisteredSyncRootIdsAsync(
        CancellationToken ct = default)
    {
        // Any enumeration failure yields an empty list rather than an exception, so callers cannot
        // tell "none registered" from "could not read".
        try
        {
            return Task.FromResult<IReadOnlyList<string>>(
                StorageProviderSyncRootManager.GetCurrentSyncRoots()
                    .Select(info => info.Id)
                    .ToArray()
            );
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate registered sync roots");
            return Task.FromResult<IReadOnlyList<string>>([]);
        }
    }

    /// <summary>
    /// Returns the first CLSID under HKCU whose default value equals the display name, ignoring
    /// case, or null when none match or the registry cannot be read.
    /// </summary>
    internal static string? FindNamespaceClsid(string displayName)
    {
        try
        {
            using var clsidRoot = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(HkcuClsidRoot);
            if (clsidRoot is null)
            {
                return null;
            }

            foreach (var subKeyName in clsidRoot.GetSubKeyNames())
            {
                using var subKey = clsidRoot.OpenSubKey(subKeyName);
                if (subKey is null)
                {
                    continue;
                }

                // Non-string default values yield null through the "as" cast and never match.
                if (string.Equals(subKey.GetValue(string.Empty) as string, displayName, StringComparison.OrdinalIgnoreCase))
                {
                    return subKeyName;
                }
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Finds every per-user CLSID under <c>Software\Classes\CLSID</c> whose default value
    /// begins with the Evmeto sync-root display-name prefix (<c>"Evmeto - "</c>), and returns
    /// a map from that display name to its CLSID GUID string.
    /// </summary>
    /// <returns>
    /// Read-only dictionary keyed by display name (e.g. <c>"Evmeto - team"</c>)
    /// with CLSID GUID strings as values. Empty when nothing matches; entries found
    /// before a registry error are kept.
    /// </returns>
    public IReadOnlyDictionary<string, string> FindAllEvmetoClsids()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var clsidRoot = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(HkcuClsidRoot);
            if (clsidRoot is null)
            {
                return result;
            }

            foreach (var subKeyName in clsidRoot.GetSubKeyNames())
            {
                using var subKey = clsidRoot.OpenSubKey(subKeyName);
                if (subKey is null)
                {
                    continue;
                }

                // Only plain-text default values that start with the display-name prefix are considered.
                var defaultValue = subKey.GetValue(string.Empty) as string;
                if (defaultValue is not null && defaultValue.StartsWith("Evmeto - ", StringComparison.OrdinalIgnoreCase))
                {
                    // A later key with the same display name (ignoring case) overwrites an earlier
                    // one, so only one CLSID per name is kept.
                    result[defaultValue] = subKeyName;
                }
            }
        }
        catch (Exception)
        {
            // Registry enumeration failed; return what was collected so far.
        }

        return result;
    }

    /// <summary>
    /// Deletes both the CLSID definition and its desktop NameSpace entry; a missing key is ignored
    /// and any other failure is logged, not thrown.
    /// </summary>
    private void CleanupNamespaceClsid(string clsid, string syncRootId)
    {
        try
        {
            // The CLSID tree is removed before its NameSpace entry.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(HkcuClsidRoot + @"\" + clsid, throwOnMissingSubKey: false);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(HkcuNameSpaceRoot + @"\" + clsid, throwOnMissingSubKey: false);
            _logger.LogInformation("Removed namespace CLSID {Clsid} for sync root {SyncRootId}", clsid, syncRootId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove namespace CLSID {Clsid} for sync root {SyncRootId}", clsid, syncRootId);
        }
    }

    private static bool IsNotFoundError(Exception ex) =>
        // ERROR_NOT_FOUND = HRESULT 0x80070490, ERROR_FILE_NOT_FOUND = 0x80070002.
        ex is System.Runtime.InteropServices.COMException comEx
            && (comEx.HResult == unchecked((int)0x80070490) || comEx.HResult == unchecked((int)0x80070002));

    /// <summary>
    /// Writes the embedded icon to the local app data folder on every call, overwriting any earlier
    /// copy, and returns its path with the icon index as an icon resource.
    /// </summary>
    internal static string EnsureIconOnDisk()
    {
        var iconDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evmeto", "Files");
        Directory.CreateDirectory(iconDir);
        var iconPath = Path.Combine(iconDir, "evmeto-app.ico");

        using var resource = typeof(SyncRootRegistrar).Assembly
            .GetManifestResourceStream("NorvoNo.Interop.Resources.evmeto-app.ico");

        if (resource is null)
        {
            // Fallback when the icon is not embedded; the value already includes a resource index.
            return @"%SystemRoot%\system32\imageres.dll,-1041";
        }

        // File.Create truncates an existing file, so a partial write from a previous run is
        // replaced.
        using var file = File.Create(iconPath);
        resource.CopyTo(file);
        return iconPath + ",0";
    }
}
