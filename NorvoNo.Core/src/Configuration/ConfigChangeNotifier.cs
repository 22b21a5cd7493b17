using NorvoNo.Core.Abstractions;

namespace NorvoNo.Core.Configuration;

/// <summary>
/// Concrete <see cref="IConfigChangeNotifier"/> implementation.
/// Singleton-scope lifetime ensures all watchers see a single invocation list.
/// </summary>
public sealed class ConfigChangeNotifier : IConfigChangeNotifier
{
    public event EventHandler<NorvoNoConfig>? ConfigChanged;

    public void NotifyChanged(NorvoNoConfig newConfig)
    {
        // Null is rejected so handlers can use the config without checking it.
        ArgumentNullException.ThrowIfNull(newConfig);
        // Handlers run synchronously on the caller's thread, and an exception from one stops the
        // handlers after it.
        ConfigChanged?.Invoke(this, newConfig);
    }
}
