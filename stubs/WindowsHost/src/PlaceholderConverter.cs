// Stands in for Windows: converting a file to a Cloud Files placeholder (CfConvertToPlaceholder,
// CfSetInSyncState, CfUpdatePlaceholder, CfSetPinState) writes the placeholder's identity and
// state into the file's extended attributes; the file must lie under a registered sync root.
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Telemetry;

namespace NorvoNo.Interop;

public sealed class PlaceholderConverter : IPlaceholderConverter
{
    private readonly ILogger<PlaceholderConverter> _logger;
    private readonly PathItemIdMapper _mapper;

    public PlaceholderConverter(
        ILogger<PlaceholderConverter> logger,
        PathItemIdMapper mapper)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    public async Task<PlaceholderConversionResult> ConvertAsync(
        string filePath,
        string teamId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);

        if (!File.Exists(filePath))
        {
            _logger.LogWarning("PlaceholderConverter: file not found {PathHash}", TelemetryPii.SanitizePath(filePath));
            return new PlaceholderConversionResult(false, false, "File not found");
        }

        if (IsPlaceholder(filePath))
            return new PlaceholderConversionResult(false, true, null);

        if (SyncRoots.FindRootOf(filePath) is null)
            return new PlaceholderConversionResult(false, false, "File is not under a registered sync root");

        var newId = $"NEW::{Guid.NewGuid():N}";
        var identity = _mapper.BuildFileIdentity(newId);

        // A writer holding the file open exclusively makes the conversion wait, as the oplock open
        // does on Windows: three attempts, 150 then 300 ms apart.
        const int maxRetries = 3;
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // On Linux and macOS .NET turns FileShare.None into an advisory lock, so only a
                // writer that also takes such a lock (another FileStream, for instance) makes this
                // open fail and retry; a plain writer does not block it, whereas a Windows
                // exclusive open refuses any other open handle.
                using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // The identity comes last: it makes the file a placeholder, and a watcher that
                    // sees one must find it in sync already, not as content written since.
                    Placeholder.SetHydrated(filePath, true);
                    Placeholder.SetPinState(filePath, nameof(PlaceholderPinState.Unspecified));
                    Placeholder.MarkInSync(filePath);
                    Placeholder.SetIdentity(filePath, identity);
                }
                _logger.LogInformation(
                    "PlaceholderConverter: converted {PathHash} to placeholder (identity={NewId}, attempt={Attempt})",
                    TelemetryPii.SanitizePath(filePath), newId, attempt);
                return new PlaceholderConversionResult(true, false, null);
            }
            catch (IOException ex) when (attempt < maxRetries)
            {
                _logger.LogDebug(ex, "PlaceholderConverter: {PathHash} busy, retrying ({Attempt}/{Max})",
                    TelemetryPii.SanitizePath(filePath), attempt, maxRetries);
                await Task.Delay(150 * attempt, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PlaceholderConverter: gave up on {PathHash}", TelemetryPii.SanitizePath(filePath));
                return new PlaceholderConversionResult(false, false, ex.Message);
            }
        }
    }

    public bool IsPlaceholder(string filePath) => Placeholder.IsPlaceholder(filePath);

    public void SetInSync(string filePath)
    {
        try
        {
            if (IsPlaceholder(filePath)) Placeholder.MarkInSync(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "PlaceholderConverter.SetInSync: exception for {PathHash}", TelemetryPii.SanitizePath(filePath));
        }
    }

    public void UpdateIdentity(string filePath, string newItemId)
    {
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(newItemId))
            return;

        try
        {
            if (!IsPlaceholder(filePath)) return;
            Placeholder.SetIdentity(filePath, _mapper.BuildFileIdentity(newItemId));
            Placeholder.MarkInSync(filePath);
            Placeholder.SetPinState(filePath, nameof(PlaceholderPinState.Unspecified));
            _logger.LogDebug("PlaceholderConverter.UpdateIdentity: identity updated to {ItemId} for {PathHash}",
                newItemId, TelemetryPii.SanitizePath(filePath));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "PlaceholderConverter.UpdateIdentity: exception for {PathHash}", TelemetryPii.SanitizePath(filePath));
        }
    }
}
