using NorvoNo.Core.Abstractions;

namespace NorvoNo.Core.Testing;

/// <summary>
/// Test double for <see cref="IPlaceholderConverter"/>.
/// Records calls and allows configuring responses per file path.
/// </summary>
public sealed class FakePlaceholderConverter : IPlaceholderConverter
{
    /// <summary>
    /// Placeholder membership ignores case, matching paths that differ only in letter case.
    /// </summary>
    private readonly HashSet<string> _simulatePlaceholder = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files that were checked via IsPlaceholder.</summary>
    public List<string> IsPlaceholderChecks { get; } = [];
    /// <summary>Files that were converted via ConvertAsync, with their teamId.</summary>
    public List<(string FilePath, string TeamId)> ConvertCalls { get; } = [];
    /// <summary>Files that were synced via SetInSync.</summary>
    public List<string> SetInSyncCalls { get; } = [];
    /// <summary>Files whose identity was updated via UpdateIdentity, with the new file-id.</summary>
    public List<(string FilePath, string NewItemId)> UpdateIdentityCalls { get; } = [];

    /// <summary>When true, ConvertAsync returns a failure (simulates Core error).</summary>
    public bool SimulateError { get; set; }

    /// <summary>
    /// Marks a file as already being a placeholder.
    /// </summary>
    public void AddPlaceholder(string filePath)
    {
        _simulatePlaceholder.Add(filePath);
    }

    /// <inheritdoc />
    public Task<PlaceholderConversionResult> ConvertAsync(string filePath, string teamId, CancellationToken ct = default)
    {
        // The call is logged before SimulateError is checked, so failed conversions are still
        // recorded.
        lock (ConvertCalls) ConvertCalls.Add((filePath, teamId));

        // SimulateError applies to every path, even ones marked as placeholders.
        if (SimulateError)
            return Task.FromResult(new PlaceholderConversionResult(false, false, "Simulated error"));

        if (_simulatePlaceholder.Contains(filePath))
        {
            // CF_CREATE_FLAG_STOP_ON_ERROR semantics: creating over an existing
            // placeholder returns ERROR_CLOUD_FILE_INVALID_REQUEST (0x8007017C),
            // classified as AlreadyPlaceholder (benign).
            return Task.FromResult(new PlaceholderConversionResult(false, true, null));
        }

        // A path not marked as a placeholder always converts successfully. Conversion never marks
        // it afterwards, so IsPlaceholder stays false for it.
        return Task.FromResult(new PlaceholderConversionResult(true, false, null));
    }

    /// <inheritdoc />
    public bool IsPlaceholder(string filePath)
    {
        // Every check is recorded, whatever the result.
        lock (IsPlaceholderChecks) IsPlaceholderChecks.Add(filePath);
        return _simulatePlaceholder.Contains(filePath);
    }

    /// <inheritdoc />
    public void SetInSync(string filePath)
    {
        // Only records the path; no placeholder state changes.
        lock (SetInSyncCalls) SetInSyncCalls.Add(filePath);
    }

    /// <inheritdoc />
    public void UpdateIdentity(string filePath, string newItemId)
    {
        // Only records the pair; the stored placeholder set is not touched.
        lock (UpdateIdentityCalls) UpdateIdentityCalls.Add((filePath, newItemId));
    }
}
