namespace NorvoNo.App;

/// <summary>
/// Defaults for the Evmeto configuration section, used when a key is missing.
/// </summary>
public sealed class NorvoNoOptions
{
    public const string SectionName = "Evmeto";
    public string ApiBaseUrl { get; set; } = "https://prd.evmeto.example";
    public string NatsUrl { get; set; } = "nats://nats.evmeto.example:4222";
    public string ApiKeyId { get; set; } = "default";
    /// <summary>
    /// The environment variable is stored unexpanded.
    /// </summary>
    public string SyncRootBasePath { get; set; } = "%USERPROFILE%\\Evmeto";
}
