/*
 * Creates one meter under the trace source's name and builds every counter, histogram and up-down
 * counter from it as static fields. All of them are created together the first time any one is
 * touched. Sync code then records values to them directly, with no further setup.
 */
using System.Diagnostics.Metrics;

namespace NorvoNo.Core.Telemetry;

public static class EvmetoMetrics
{
    /// <summary>
    /// Sharing SourceName lets one listener or exporter rule pick up both spans and metrics. The
    /// second argument is the version reported with each instrument.
    /// </summary>
    public static readonly Meter Meter = new(EvmetoActivitySource.SourceName, "1.0.0");

    // Counters
    public static readonly Counter<long> FilesUploaded
        = Meter.CreateCounter<long>("evmeto.files.uploaded", "files", "Total files uploaded to server");

    /// <summary>
    /// Counters are monotonic, so callers add only positive amounts; a typical call adds 1 per
    /// hydrated file.
    /// </summary>
    public static readonly Counter<long> FilesDownloaded
        = Meter.CreateCounter<long>("evmeto.files.downloaded", "files", "Total files hydrated from server");

    /// <summary>
    /// Counts each detected conflict, not each upload, so one upload with several conflicts adds
    /// several.
    /// </summary>
    public static readonly Counter<long> ConflictsDetected
        = Meter.CreateCounter<long>("evmeto.conflicts.detected", "conflicts", "Keep-both conflicts detected during upload");

    public static readonly Counter<long> NatsEvents
        = Meter.CreateCounter<long>("evmeto.nats.events", "events", "NATS realtime events processed");

    public static readonly Counter<long> DeltaPolls
        = Meter.CreateCounter<long>("evmeto.delta.polls", "polls", "Delta poll API calls");

    /// <summary>
    /// Counts only jobs given up on, so retries that later succeed add nothing here.
    /// </summary>
    public static readonly Counter<long> UploadErrors
        = Meter.CreateCounter<long>("evmeto.upload.errors", "errors", "Upload jobs permanently failed");

    // Histograms
    public static readonly Histogram<double> UploadDurationSeconds
        = Meter.CreateHistogram<double>("evmeto.upload.duration.seconds", "s", "Upload job duration from start to completion");

    /// <summary>
    /// Recorded as a double so sub-second times keep their precision; a 250 ms callback is recorded
    /// as 0.25.
    /// </summary>
    public static readonly Histogram<double> HydrationDurationSeconds
        = Meter.CreateHistogram<double>("evmeto.hydration.duration.seconds", "s", "FETCH_DATA callback duration");

    /// <summary>
    /// Uses long so files over about 2 GB do not overflow, as they would with int.
    /// </summary>
    public static readonly Histogram<long> UploadSizeBytes
        = Meter.CreateHistogram<long>("evmeto.upload.size.bytes", "bytes", "Uploaded file size");

    public static readonly Histogram<long> HydrationSizeBytes
        = Meter.CreateHistogram<long>("evmeto.hydration.size.bytes", "bytes", "Hydrated file size");

    /// <summary>
    /// Records one value per poll, for example 3 when a poll needed three pages.
    /// </summary>
    public static readonly Histogram<int> DeltaPollPages
        = Meter.CreateHistogram<int>("evmeto.delta.poll.pages", "pages", "Pages fetched per delta poll");

    // UpDownCounters (for gauge-like readings)
    public static readonly UpDownCounter<long> UploadQueueDepth
        = Meter.CreateUpDownCounter<long>("evmeto.upload.queue.depth", "jobs", "Current upload queue depth");

    /// <summary>
    /// The value reported for each up-down counter, this one and UploadQueueDepth, is the running
    /// sum of what was added. Each +1 at mount or enqueue needs a matching -1, or the reading
    /// drifts for good.
    /// </summary>
    public static readonly UpDownCounter<long> MountedTeams
        = Meter.CreateUpDownCounter<long>("evmeto.teams.mounted", "teams", "Number of currently mounted teams");

    // Counter for new-file conversions by FileSystemWatcher
    public static readonly Counter<long> NewFileConversions
        = Meter.CreateCounter<long>("evmeto.newfile.conversions.total", "conversions", "Files converted to CldAPI placeholders by FileSystemWatcher");
}
