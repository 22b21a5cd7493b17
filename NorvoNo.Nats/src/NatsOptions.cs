using NorvoNo.Core.Abstractions;

namespace NorvoNo.Nats;

/// <summary>
/// Configuration options for the NATS subscriber.
/// Bound from appsettings.json "Nats" section.
/// </summary>
public sealed class NatsOptions
{
    /// <summary>Configuration section name.</summary>
    public const string SectionName = "Nats";

    /// <summary>NATS server URL. Default: a WebSocket TLS endpoint.</summary>
    public string Url { get; set; } = "wss://nats.example";

    /// <summary>Username for `UserInfo` auth. Default: the per-device-type
    /// username the client sends on login; safe to override.</summary>
    public string Username { get; set; } = "norvono-windows";

    /// <summary>Name of the API key in the platform credential vault.</summary>
    public string CredentialKey { get; set; } = ICredentialStore.DefaultApiKeyId;
}
