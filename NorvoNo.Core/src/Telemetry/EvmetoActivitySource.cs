/*
 * Holds the one tracing source the app starts spans from, plus the constant span names and
 * attribute keys that callers pass when they start and tag those spans. Keeping them here means
 * each span and tag uses the same spelling. The source name is also the name of the meter in
 * EvmetoMetrics, so one name selects both traces and metrics.
 */
using System.Diagnostics;

namespace NorvoNo.Core.Telemetry;

public static class EvmetoActivitySource
{
    /// <summary>
    /// Changing this renames both the trace source and the meter, and listeners set up with the old
    /// name then receive nothing.
    /// </summary>
    public const string SourceName = "norvono-windows";

    /// <summary>
    /// Created once when the class is first used; StartActivity returns null unless some listener
    /// has subscribed to this name.
    /// </summary>
    public static readonly ActivitySource Source = new(SourceName, "1.0.0");

    // Span names — sync pipeline
    public const string SyncEngineStart = "Evmeto.SyncEngine.Start";
    public const string InitialSync = "Evmeto.Initial.Sync";
    public const string DeltaPoll = "Evmeto.Delta.Poll";
    public const string FetchPlaceholders = "Evmeto.Fetch.Placeholders";
    public const string FetchData = "Evmeto.Fetch.Data";
    public const string UploadJob = "Evmeto.Upload.Job";
    public const string NatsEvent = "Evmeto.Nats.Event";

    // Span names — Word/Excel quirks
    public const string RenameSync = "Evmeto.Rename.Sync";
    public const string DeleteSync = "Evmeto.Delete.Sync";
    public const string ConflictDecision = "Evmeto.Conflict.Decision";
    public const string NewFileConvert = "Evmeto.NewFile.Convert";

    // Common span attribute names
    public static class Attributes
    {
        /// <summary>
        /// Backends filter on these keys as plain strings, so renaming one breaks existing queries.
        /// </summary>
        public const string TeamId = "team.id";
        public const string ItemId = "item.id";
        public const string FileExtension = "file.extension";
        public const string FileHash = "file.hash";
        public const string FileSizeBytes = "file.size.bytes";
        public const string EventType = "event.type";
        public const string UploadAttempts = "upload.attempts";
        public const string RenameSameParent = "rename.same_parent";
        public const string RenameNameChanged = "rename.name_changed";
        public const string ConflictType = "conflict.type";
        public const string PageCount = "page.count";
        public const string EntryCount = "entry.count";
    }
}
