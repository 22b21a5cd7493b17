using NorvoNo.Core.Models;

namespace NorvoNo.Core.Abstractions;

public interface ISyncRootRegistrar
{
    Task<SyncRootConfig> RegisterAsync(Team team, string localPath, CancellationToken ct = default);
    /// <summary>
    /// Passing the namespace CLSID lets unregistration also remove the shell namespace entry; when
    /// it is null only the sync root itself is removed.
    /// </summary>
    Task UnregisterAsync(string syncRootId, string? namespaceClsid = null, CancellationToken ct = default);
    /// <summary>
    /// Lists only sync roots known to the OS, which can differ from local.db after an interrupted
    /// run.
    /// </summary>
    Task<IReadOnlyList<string>> GetRegisteredSyncRootIdsAsync(CancellationToken ct = default);

    /// <summary>
    /// Enumerates every <c>HKCU\Software\Classes\CLSID\&lt;guid&gt;</c> whose <c>InprocServer32</c>
    /// default points at this app AND whose name marks it as one of this app's own namespace
    /// roots (the canonical <c>@NorvoNo.ProfileVersion,…</c>/<c>@NorvoNo.Format,…</c>
    /// names plus legacy <c>NorvoNo</c>/<c>NorvoNo ({teamId})</c> display names) —
    /// NOT any arbitrary leftover CLSID that happens to point at
    /// <c>C:\ProgramData\NorvoNo\namespace-extension.dll</c>. Keyed
    /// CLSID → teamId, where teamId is the normalized registry name
    /// (see <c>NorvoNo.Core.Onboarding.StartupNamespaceRepair</c>). Used as a fallback when
    /// <c>local.db</c> is missing/corrupt — a stale CLSID left in the registry after an
    /// uninstall or interrupted run is otherwise invisible to that path.
    /// </summary>
    IReadOnlyDictionary<string, string> FindAllEvmetoClsids();
}
