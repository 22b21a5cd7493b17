/*
 * Async contract for loading and saving the configuration, and for asking whether it has been
 * initialized.
 */
using NorvoNo.Core.Configuration;

namespace NorvoNo.Core.Abstractions;

public interface IConfigService
{
    Task<NorvoNoConfig> GetConfigAsync(CancellationToken ct = default);
    Task SaveConfigAsync(NorvoNoConfig config, CancellationToken ct = default);
    Task<bool> IsInitializedAsync(CancellationToken ct = default);
}
