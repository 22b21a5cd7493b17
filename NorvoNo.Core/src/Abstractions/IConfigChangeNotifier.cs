/*
 * Lets one component announce a new configuration, which ConfigChanged subscribers then receive.
 */
using NorvoNo.Core.Configuration;

namespace NorvoNo.Core.Abstractions;

public interface IConfigChangeNotifier
{
    event EventHandler<NorvoNoConfig>? ConfigChanged;

    void NotifyChanged(NorvoNoConfig newConfig);
}
