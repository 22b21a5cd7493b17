namespace NorvoNo.Core.Sync;

public sealed class StorageOptions
{
    public const string SectionName = "Storage";

    /// <summary>
    /// Hostnames/suffixes the SDK is allowed to download concept content from.
    /// Rejects any URL whose host doesn't match or doesn't end with one of these entries.
    ///
    /// Prevents a compromised server from returning a URL that redirects to an attacker-controlled host.
    /// Add additional hosts if your deployment uses a CDN or custom domain.
    /// </summary>
    public List<string> AllowedHosts { get; set; } = ["storage.evmeto.app"];
}
