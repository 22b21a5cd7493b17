using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvoNo.Core.Events;
using NorvoNo.Core.Network;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Abstractions;
using NorvoNo.UI.Services;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace NorvoNo.UI.ViewModels;

/// <summary>
/// Main view model for the primary flyout panel. Aggregates live sync state
/// from the event bus, queue depth, network status, and recent error history.
///
/// Implements IDisposable because it subscribes to events on the event bus
/// and the network monitor; failure to unsubscribe leaks the VM.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    private readonly ISyncEventBus _eventBus;
    private readonly IUploadQueue _queue;
    private readonly ILocalStore _localStore;
    private readonly INetworkMonitor _networkMonitor;
    private readonly IConfigService _configService;
    private readonly INavigationService _navigation;
    private readonly Func<CancellationToken, Task> _syncNow;
    private readonly ILogger<MainViewModel> _logger;
    private readonly Action<Action> _dispatch;
    private bool _disposed;
    // From the stored config, read in InitialiseAsync; until then the default (false).
    private bool _syncOnMeteredConnection;
    // Numbers each queue preview query, so a result that finishes after a newer one is dropped.
    private int _queuePreviewVersion;

    // ---------------------------------------------------------------------
    // Observable state
    // ---------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(StatusBrushKey), nameof(IsSyncing))]
    private SyncStatus _syncStatus = SyncStatus.Idle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUploading), nameof(IsIdleAndEmpty))]
    private ActiveUploadViewModel? _currentUpload;

    [ObservableProperty]
    private int _queueDepth;

    [ObservableProperty]
    private int _queueOverflow;

    [ObservableProperty]
    private bool _scrollToErrorsRequested;

    // Errors capped at 20 visible; older ones are evicted from the list.
    private const int MaxVisibleErrors = 20;

    /// <summary>
    /// Formatted status label (e.g. "Syncing", "Idle") derived from SyncStatus.
    /// </summary>
    public string StatusLabel => SyncStatus.ToLabel();

    /// <summary>
    /// Resource key for the appropriate status brush. Consumed by XAML
    /// DynamicResource lookups to color the status indicator.
    /// </summary>
    public string StatusBrushKey => SyncStatus.ToBrushKey();

    /// <summary>
    /// True while an upload is actively in flight (CurrentUpload is non-null).
    /// </summary>
    public bool IsUploading => CurrentUpload is not null;

    /// <summary>
    /// True when the daemon is in the <see cref="SyncStatus.Syncing"/> state.
    /// </summary>
    public bool IsSyncing => SyncStatus == SyncStatus.Syncing;

    /// <summary>Today's tally of uploads that completed successfully.</summary>
    [ObservableProperty]
    private int _filesSucceededToday;

    /// <summary>Today's cumulative uploaded byte count.</summary>
    [ObservableProperty]
    private long _bytesTransferredToday;

    /// <summary>Number of sync roots currently enabled.</summary>
    [ObservableProperty]
    private int _syncRootsActive;

    /// <summary>Total number of configured sync roots (enabled or not).</summary>
    [ObservableProperty]
    private int _syncRootsConfigured;

    // ---------------------------------------------------------------------
    // Collections
    // ---------------------------------------------------------------------

    /// <summary>Recent permanent failures, newest first, capped at 20.</summary>
    public ObservableCollection<ErrorItemViewModel> Errors { get; } = new();

    /// <summary>Pending queue preview, newest first, capped at 10.</summary>
    public ObservableCollection<QueueItemViewModel> QueuePreview { get; } = new();

    /// <summary>Per-team progress rows shown while uploads are in flight.</summary>
    public ObservableCollection<TeamProgressRowViewModel> TeamProgressRows { get; } = new();

    // ---------------------------------------------------------------------
    // Derived / display state
    // ---------------------------------------------------------------------

    /// <summary>Human-readable size of <see cref="BytesTransferredToday"/>.</summary>
    public string BytesFormattedToday => BytesTransferredToday switch
    {
        < 1024L                => $"{BytesTransferredToday} B",
        < 1024L * 1024         => $"{BytesTransferredToday / 1024d:F1} KB",
        < 1024L * 1024 * 1024  => $"{BytesTransferredToday / (1024d * 1024):F1} MB",
        _                      => $"{BytesTransferredToday / (1024d * 1024 * 1024):F2} GB",
    };

    /// <summary>True when QueuePreview contains at least one item.</summary>
    public bool HasQueueItems => QueuePreview.Count > 0;

    /// <summary>True when QueueOverflow is greater than zero.</summary>
    public bool HasQueueOverflow => QueueOverflow > 0;

    /// <summary>True when the uploader is idle and the preview list is empty.</summary>
    public bool IsIdleAndEmpty => !IsUploading && QueuePreview.Count == 0;

    /// <summary>True when at least one error is currently visible.</summary>
    public bool HasErrors => Errors.Count > 0;

    /// <summary>True while at least one team row has bytes queued or in flight.</summary>
    public bool HasActiveTeamProgress => TeamProgressRows.Any(r => r.IsActive);

    /// <summary>
    /// True when no team row is active (or the collection is empty).
    /// </summary>
    public bool IsAllTeamsIdle => !HasActiveTeamProgress;

    // ---------------------------------------------------------------------
    // Constructors
    // ---------------------------------------------------------------------

    /// <summary>
    /// Initialises a new view model instance. The optional
    /// <paramref name="dispatch"/> exists so unit tests can run without a
    /// real dispatcher; in production it always marshals onto the WPF Dispatcher.
    /// </summary>
    public MainViewModel(
        ISyncEventBus eventBus,
        IUploadQueue queue,
        ILocalStore localStore,
        INetworkMonitor networkMonitor,
        IConfigService configService,
        INavigationService navigation,
        Func<CancellationToken, Task> syncNow,
        ILogger<MainViewModel> logger,
        Action<Action>? dispatch = null)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _localStore = localStore ?? throw new ArgumentNullException(nameof(localStore));
        _networkMonitor = networkMonitor ?? throw new ArgumentNullException(nameof(networkMonitor));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        _syncNow = syncNow ?? throw new ArgumentNullException(nameof(syncNow));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Without an injected dispatch, every change is sent to the WPF application dispatcher by
        // DefaultDispatch.
        _dispatch = dispatch ?? DefaultDispatch;

        // Subscribe to daemon events.
        _eventBus.UploadStarted += OnUploadStarted;
        _eventBus.UploadProgress += OnUploadProgress;
        _eventBus.UploadCompleted += OnUploadCompleted;
        _eventBus.UploadFailed += OnUploadFailed;
        _eventBus.QueueDepthChanged += OnQueueDepthChanged;
        _eventBus.NetworkStatusChanged += OnNetworkStatusChanged;

        // Follow local hardware state directly in case daemon events are delayed.
        _networkMonitor.NetworkStatusChanged += OnNetworkHardwareChanged;
        // This seeds the status from the monitor's current state, so the panel does not show Idle
        // while offline before the first change event arrives.
        UpdateStatusFromNetwork(_networkMonitor.CurrentStatus, _networkMonitor.IsWiFi);
    }

    // ---------------------------------------------------------------------
    // Initialisation (optional boot-time data load)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Loads Recent Errors and Queue Preview from the database on first
    /// open, so the panel is accurate from the first show — not
    /// just for jobs that fail or succeed after the window was opened.
    /// Call once after the VM is constructed.
    /// </summary>
    public async Task InitialiseAsync(CancellationToken ct = default)
    {
        try
        {
            // The error count requested matches MaxVisibleErrors, so the bulk load never exceeds
            // the cap that OnUploadFailed enforces.
            var failedTask = _queue.GetRecentFailedAsync(MaxVisibleErrors, ct);
            var previewTask = _queue.GetQueuePreviewAsync(10, ct);
            var doneTask = _queue.GetDoneTodayCountAsync(ct);
            var bytesTask = _queue.GetBytesTransferredTodayAsync(ct);
            var rootsTask = _localStore.GetSyncRootsAsync(ct);
            var configTask = _configService.GetConfigAsync(ct);

            // WhenAll lets the six queries run at the same time, and the first failure reaches
            // the catch below. The awaits that follow only read results that are already there.
            // Because of ConfigureAwait(false), the code after this point may run off the UI
            // thread, so every collection and property change goes through Dispatch.
            await Task.WhenAll(failedTask, previewTask, doneTask, bytesTask, rootsTask, configTask).ConfigureAwait(false);

            var failed = await failedTask;
            var preview = await previewTask;
            var done = await doneTask;
            var bytes = await bytesTask;
            var roots = await rootsTask;
            var config = await configTask;

            // With the default dispatcher this does nothing when Application.Current is null, so
            // the loaded data is thrown away without any log entry.
            Dispatch(() =>
            {
                Errors.Clear();
                foreach (var job in failed)
                    Errors.Add(ToErrorVm(job));

                // Explicitly notify HasErrors since we bulk-loaded the collection.
                OnPropertyChanged(nameof(HasErrors));

                // QueueDepth is not loaded here, so QueueOverflow is worked out from whatever
                // depth the last QueueDepthChanged event set (0 if none has arrived yet).
                UpdateQueuePreviewUnsafe(preview);

                FilesSucceededToday = done;
                BytesTransferredToday = bytes;
                OnPropertyChanged(nameof(BytesFormattedToday));

                SyncRootsConfigured = roots.Count;
                SyncRootsActive = roots.Count(r => r.Enabled);

                _syncOnMeteredConnection = config.SyncOnMeteredConnection;
                UpdateStatusFromNetwork(_networkMonitor.CurrentStatus, _networkMonitor.IsWiFi);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MainViewModel initialisation failed");
        }
    }

    // ---------------------------------------------------------------------
    // Event handlers
    // ---------------------------------------------------------------------

    private void OnUploadStarted(object? sender, UploadStartedEventArgs args)
    {
        Dispatch(() =>
        {
            CurrentUpload = new ActiveUploadViewModel(
                args.JobId, args.FileName, args.TeamId, args.FileSizeBytes);
            SyncStatus = SyncStatus.Syncing;

            // Ensure there's a row for this team.
            var row = GetOrCreateTeamRow(args.TeamId, args.FileName);
            // The file size is added to the row's queued total. Later progress deltas are credited
            // against it, and RemoveUpload undoes the in-flight count.
            row.AddUpload(args.FileSizeBytes);

            // Track this job's bytes-seen for the progress diff in OnUploadProgress.
            _jobBytesTracker[args.JobId] = 0L;

            OnPropertyChanged(nameof(HasActiveTeamProgress));
            OnPropertyChanged(nameof(IsAllTeamsIdle));
        });
    }

    // Per-job tracker mapping JobId to bytes already credited to the team row.
    private readonly Dictionary<long, long> _jobBytesTracker = new();

    private void OnUploadProgress(object? sender, UploadProgressEventArgs args)
    {
        Dispatch(() =>
        {
            // A progress event for a job that is not CurrentUpload still credits its team row
            // below; only the single progress bar is skipped.
            if (CurrentUpload?.JobId == args.JobId)
            {
                CurrentUpload.ProgressFraction = args.Fraction;
            }

            var row = FindTeamRow(args.TeamId);
            if (row is not null)
            {
                // Credit the team row with the delta since the last credited byte count.
                var previousBytes = _jobBytesTracker.TryGetValue(args.JobId, out var prev) ? prev : 0L;
                var delta = args.BytesTransferred - previousBytes;
                // Only positive deltas are credited, and the tracker only moves forward. A
                // repeated or out-of-order smaller byte count is ignored instead of subtracting
                // from the row. Example: previous 400, new 1000 gives a delta of 600; a later 900
                // adds nothing.
                if (delta > 0)
                {
                    row.UpdateProgress(delta);
                    _jobBytesTracker[args.JobId] = args.BytesTransferred;
                }
            }
        });
    }

    private void OnUploadCompleted(object? sender, UploadCompletedEventArgs args)
    {
        Dispatch(() =>
        {
            if (CurrentUpload?.JobId == args.JobId)
            {
                CurrentUpload = null;
            }
            // This counts every completion event, including ones for jobs that were never shown as
            // CurrentUpload.
            FilesSucceededToday++;

            // If a different job is still current, the status is left as it is. Otherwise it is
            // Syncing while the last known QueueDepth is above zero, and Idle when it is not.
            if (CurrentUpload is null)
            {
                // fall back to whichever non-error state is correct
                SyncStatus = QueueDepth > 0 ? SyncStatus.Syncing : SyncStatus.Idle;
            }

            _jobBytesTracker.Remove(args.JobId);

            // Update the team row as the job disappears.
            var row = FindTeamRow(args.TeamId);
            if (row is not null)
            {
                // Removing the upload may leave the row inactive. That triggers the delayed
                // removal below.
                row.RemoveUpload();
                OnPropertyChanged(nameof(HasActiveTeamProgress));
                OnPropertyChanged(nameof(IsAllTeamsIdle));

                // If the team row is now idle, schedule removal
                // after a short delay so the user sees the transition in place.
                if (!row.IsActive)
                {
                    var capturedRow = row;
                    // The delay is 3000 ms on the thread pool, and the removal is sent back
                    // through Dispatch. The row is captured, not looked up by TeamId again.
                    Task.Delay(3000).ContinueWith(_ =>
                    {
                        Dispatch(() =>
                        {
                            // Only remove if it's still idle.
                            if (!capturedRow.IsActive)
                            {
                                TeamProgressRows.Remove(capturedRow);
                                OnPropertyChanged(nameof(HasActiveTeamProgress));
                                OnPropertyChanged(nameof(IsAllTeamsIdle));
                            }
                        });
                    }, TaskScheduler.Default);
                }
            }
        });
    }

    private void OnUploadFailed(object? sender, UploadFailedEventArgs args)
    {
        Dispatch(() =>
        {
            if (CurrentUpload?.JobId == args.JobId)
            {
                CurrentUpload = null;
            }

            // Prepend to keep newest-first ordering.
            var errorVm = new ErrorItemViewModel(
                args.JobId,
                args.FileName,
                args.TeamId,
                args.ErrorMessage,
                args.IsPermanent,
                args.Attempts,
                DateTimeOffset.UtcNow);

            // Inserting at index 0 and then trimming from the end keeps the newest
            // MaxVisibleErrors (20) entries and drops the oldest.
            Errors.Insert(0, errorVm);
            while (Errors.Count > MaxVisibleErrors)
                Errors.RemoveAt(Errors.Count - 1);

            // Explicitly notify HasErrors since Errors is built manually,
            // not via ObservableProperty.
            OnPropertyChanged(nameof(HasErrors));

            // Any failure event puts the status into Error, whether or not it is permanent. Only
            // DismissError moves it out of Error again.
            if (Errors.Count > 0)
                SyncStatus = SyncStatus.Error;

            // The tracker entry is dropped on both completion and failure, so the dictionary only
            // holds jobs that are still running.
            _jobBytesTracker.Remove(args.JobId);

            // Clear in-flight from the team row.
            var row = FindTeamRow(args.TeamId);
            if (row is not null)
            {
                row.RemoveUpload();
                OnPropertyChanged(nameof(HasActiveTeamProgress));
                OnPropertyChanged(nameof(IsAllTeamsIdle));
            }
        });
    }

    private void OnQueueDepthChanged(object? sender, QueueDepthChangedEventArgs args)
    {
        // The preview query runs on the thread pool so the event source is not blocked. Failures
        // are logged and the preview stays as it was.
        var version = Interlocked.Increment(ref _queuePreviewVersion);
        _ = Task.Run(async () =>
        {
            try
            {
                var preview = await _queue.GetQueuePreviewAsync(10).ConfigureAwait(false);
                Dispatch(() =>
                {
                    if (version != Volatile.Read(ref _queuePreviewVersion))
                        return;
                    // QueueDepth has to be set before UpdateQueuePreviewUnsafe, because that
                    // method works out QueueOverflow from QueueDepth.
                    QueueDepth = args.Depth;
                    UpdateQueuePreviewUnsafe(preview);
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to refresh queue preview");
            }
        });
    }

    private void OnNetworkStatusChanged(object? sender, NetworkStatusChangedEventArgs args)
    {
        Dispatch(() => UpdateStatusFromNetwork(args.Current, args.IsWiFi));
    }

    private void OnNetworkHardwareChanged(object? sender, NetworkStatusChangedEventArgs args)
    {
        Dispatch(() => UpdateStatusFromNetwork(args.Current, args.IsWiFi));
    }

    // ---------------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------------

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        _logger.LogInformation("Manual sync requested from MainWindow");
        try
        {
            // The manual sync runs with no cancellation. Its failures are logged here and do not
            // reach the command.
            await _syncNow(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manual sync failed");
        }
    }

    [RelayCommand]
    private void OpenSettings()
    {
        _navigation.ShowSettingsWindow();
    }

    [RelayCommand]
    private async Task OpenSyncFolderAsync()
    {
        try
        {
            var roots = await _localStore.GetSyncRootsAsync().ConfigureAwait(false);
            // Only the first enabled root is opened. If there is none, or its directory no longer
            // exists, nothing happens.
            var enabled = roots.FirstOrDefault(r => r.Enabled);
            if (enabled is not null && Directory.Exists(enabled.LocalPath))
            {
                // ArgumentList passes the path as one argument, so paths that contain spaces need
                // no quoting.
                Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { enabled.LocalPath } });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open sync folder");
        }

    }

    [RelayCommand]
    private void DismissError(ErrorItemViewModel? item)
    {
        // A null item, such as an unbound command parameter, is ignored.
        if (item is null) return;
        Errors.Remove(item);
        OnPropertyChanged(nameof(HasErrors));
        // Dismissing the last error resets Error to Idle only. Offline or paused network states
        // are not re-applied until the next network event arrives.
        if (Errors.Count == 0 && SyncStatus == SyncStatus.Error)
        {
            SyncStatus = SyncStatus.Idle;
        }
    }

    // ---------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------

    private void UpdateStatusFromNetwork(NetworkStatus status, bool isWiFi)
    {
        // Don't override a live Syncing or Error state.
        if (SyncStatus == SyncStatus.Syncing || SyncStatus == SyncStatus.Error)
            return;

        // This runs only when the status is not Syncing or Error. Offline maps directly, Metered
        // shows as PausedMetered unless syncing on metered connections is allowed, and every other
        // network state shows as Idle. The isWiFi argument does not change the result.
        SyncStatus = status switch
        {
            NetworkStatus.Offline       => SyncStatus.Offline,
            NetworkStatus.Metered when !_syncOnMeteredConnection => SyncStatus.PausedMetered,
            _                           => SyncStatus.Idle,
        };
    }

    /// <summary>
    /// Must be called on the UI thread. Rebuilds the previewed list and the
    /// convenience flags (HasQueueItems, QueueOverflow, HasQueueOverflow,
    /// IsIdleAndEmpty).
    /// </summary>
    private void UpdateQueuePreviewUnsafe(System.Collections.Generic.IReadOnlyList<UploadJob> jobs)
    {
        QueuePreview.Clear();
        // Take(10) holds the preview cap even if the query returns more rows.
        foreach (var job in jobs.Take(10))
        {
            QueuePreview.Add(new QueueItemViewModel(
                job.Id, job.OriginalName, job.TeamId, job.FileSize));
        }

        // Overflow is the number of items beyond the 10 shown, and never goes below zero. Example:
        // a depth of 25 gives 15; a depth of 4 gives 0.
        QueueOverflow = Math.Max(0, QueueDepth - 10);

        OnPropertyChanged(nameof(HasQueueItems));
        OnPropertyChanged(nameof(HasQueueOverflow));
        OnPropertyChanged(nameof(IsIdleAndEmpty));
    }

    /// <summary>
    /// A loaded failure counts as permanent once it has 5 or more attempts. A null LastError is
    /// shown as "Unknown error".
    /// </summary>
    private static ErrorItemViewModel ToErrorVm(UploadJob job) => new(
        job.Id,
        job.OriginalName,
        job.TeamId,
        job.LastError ?? "Unknown error",
        IsPermanent: job.Attempts >= 5,
        Attempts: job.Attempts,
        HappenedAt: job.UpdatedAt);

    /// <summary>
    /// Marshals an action onto the appropriate dispatcher. In WPF this is the
    /// Application Dispatcher; headless tests supply a synchronous shim.
    /// </summary>
    private void Dispatch(Action action)
    {
        _dispatch(action);
    }

    private TeamProgressRowViewModel GetOrCreateTeamRow(string teamId, string teamNameFallback)
    {
        // Rows are matched by TeamId. When a new row is created, the file name of the first upload
        // is used as its team name.
        var existing = TeamProgressRows.FirstOrDefault(r => r.TeamId == teamId);
        if (existing is not null) return existing;

        var row = new TeamProgressRowViewModel
        {
            TeamId = teamId,
            TeamName = teamNameFallback,
        };
        TeamProgressRows.Add(row);
        return row;
    }

    private TeamProgressRowViewModel? FindTeamRow(string teamId)
        => TeamProgressRows.FirstOrDefault(r => r.TeamId == teamId);

    private static void DefaultDispatch(Action action)
    {
        var app = Application.Current;
        // When there is no Application (for example during shutdown), the action is dropped
        // without running.
        if (app is null) return;
        // On the UI thread the action runs inline. From other threads, Invoke runs it
        // synchronously and blocks the caller until the UI thread has executed it.
        if (app.Dispatcher.CheckAccess())
            action();
        else
            app.Dispatcher.Invoke(action);
    }

    // ---------------------------------------------------------------------
    // IDisposable
    // ---------------------------------------------------------------------

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose can be called more than once. Only the first call unsubscribes.
        if (_disposed) return;
        _disposed = true;

        _eventBus.UploadStarted -= OnUploadStarted;
        _eventBus.UploadProgress -= OnUploadProgress;
        _eventBus.UploadCompleted -= OnUploadCompleted;
        _eventBus.UploadFailed -= OnUploadFailed;
        _eventBus.QueueDepthChanged -= OnQueueDepthChanged;
        _eventBus.NetworkStatusChanged -= OnNetworkStatusChanged;
        // The network monitor subscription is separate from the event bus, so it has to be removed
        // here as well.
        _networkMonitor.NetworkStatusChanged -= OnNetworkHardwareChanged;
    }
}
