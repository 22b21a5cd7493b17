/*
 * Owns the system tray icon: Show creates it once, subscribes to the sync event bus, and starts
 * loading the enabled sync roots on the thread pool. Each right-click builds a fresh context menu
 * from current state: pause flag, error count and cached roots. Upload failures raise a shared
 * error count and switch to the error icon until ResetErrorBadge clears both. Sync state changes
 * set the tooltip. Event handlers may run off the UI thread, so icon changes are marshalled
 * through the dispatcher, and the count and root cache are each guarded by their own lock. Dispose
 * unsubscribes from the bus and removes the icon.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Configuration;
using NorvoNo.Core.Events;
using NorvoNo.Core.Models;
using NorvoNo.Core.Sync;
using NorvoNo.UI.ViewModels;
using NorvoNo.UI.Views;
using H.NotifyIcon;
using Microsoft.Extensions.Logging;
using IServiceProvider = System.IServiceProvider;

namespace NorvoNo.UI.Services;

public sealed class TrayIconService : IDisposable
{
    private readonly ILogger<TrayIconService> _logger;
    private readonly NavigationService _navigation;
    private readonly ISyncEventBus _eventBus;
    private readonly ILocalStore _localStore;
    private readonly UploadPipeline _pipeline;
    private readonly SyncEngine _syncEngine;
    private readonly IConfigService _configService;
    private readonly IConfigChangeNotifier _configChangeNotifier;
    private readonly IServiceProvider _services;
    private TaskbarIcon? _trayIcon;
    private bool _disposed;
    /// <summary>
    /// Incremented once per upload failure and zeroed by ResetErrorBadge; a value above zero
    /// enables "View Errors".
    /// </summary>
    private int _errorCount;

    // Filled by RefreshSyncRootCacheAsync and read when the context menu is built;
    // guarded by _syncRootsLock since both the UI thread and the thread pool touch it.
    private IReadOnlyList<SyncRootConfig>? _cachedSyncRoots;
    private readonly object _errorLock = new();
    private readonly object _syncRootsLock = new();

    /// <summary>
    /// Any null dependency throws ArgumentNullException; no icon is created until Show.
    /// </summary>
    public TrayIconService(
        NavigationService navigation,
        ISyncEventBus eventBus,
        ILocalStore localStore,
        UploadPipeline pipeline,
        SyncEngine syncEngine,
        IConfigService configService,
        IConfigChangeNotifier configChangeNotifier,
        IServiceProvider services,
        ILogger<TrayIconService> logger)
    {
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _localStore = localStore ?? throw new ArgumentNullException(nameof(localStore));
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        _syncEngine = syncEngine ?? throw new ArgumentNullException(nameof(syncEngine));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _configChangeNotifier = configChangeNotifier ?? throw new ArgumentNullException(nameof(configChangeNotifier));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Show()
    {
        // Repeated calls return here, so bus handlers are never subscribed twice for one icon.
        if (_trayIcon is not null)
        {
            return;
        }

        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "NorvoNo",
            IconSource = NormalIcon,
        };
        // An icon made in code, outside any window, is created here; without the argument the
        // process would also be put in efficiency mode.
        _trayIcon.ForceCreate(enablesEfficiencyMode: false);

        _trayIcon.TrayRightMouseDown += (_, _) =>
        {
            // The menu is replaced on every right-click so its checkbox, enabled items and folder
            // list match the state at that moment.
            _trayIcon.ContextMenu = BuildContextMenu();
        };

        _trayIcon.TrayMouseDoubleClick += (_, _) =>
        {
            _navigation.ShowMainWindow();
        };

        // Handlers are attached only once the icon exists; they still check for null because
        // Dispose clears the icon.
        _eventBus.UploadFailed += OnUploadFailed;
        _eventBus.SyncStateChanged += OnSyncStateChanged;

        // Pre-fetch sync roots so the "Open Sync Folder" submenu is filled synchronously when the
        // menu opens.
        _ = Task.Run(async () => await RefreshSyncRootCacheAsync().ConfigureAwait(false));

        _logger.LogInformation("Tray icon shown");
    }

    /// <summary>
    /// Replaces the whole cached list with the enabled roots under the lock. A failed read is
    /// logged and the previous cache is kept.
    /// </summary>
    private async Task RefreshSyncRootCacheAsync()
    {
        try
        {
            var roots = await _localStore.GetSyncRootsAsync().ConfigureAwait(false);
            var enabledRoots = roots.Where(r => r.Enabled).ToList();
            lock (_syncRootsLock)
            {
                _cachedSyncRoots = enabledRoots;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not refresh sync root cache for tray menu");
        }
    }

    public void ResetErrorBadge()
    {
        lock (_errorLock)
        {
            _errorCount = 0;
        }

        // Invoke blocks until the UI thread has swapped the icon; without a running Application
        // only the count is reset.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (_trayIcon is not null)
            {
                _trayIcon.IconSource = NormalIcon;
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a second Dispose returns early.
        _disposed = true;
        _eventBus.UploadFailed -= OnUploadFailed;
        _eventBus.SyncStateChanged -= OnSyncStateChanged;
        _trayIcon?.Dispose();
        _trayIcon = null;
    }

    /// <summary>
    /// Built on the UI thread from the right-click handler; the order below fixes the menu layout.
    /// </summary>
    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();

        // --- Show NorvoNo ---
        var showItem = new MenuItem { Header = "Show NorvoNo" };
        showItem.Click += (_, _) => _navigation.ShowMainWindow();
        menu.Items.Add(showItem);

        menu.Items.Add(new Separator());

        // --- Pause / Resume All Syncing (checkbox) ---
        var pauseItem = new MenuItem
        {
            Header = "Pause All Syncing",
            IsCheckable = true,
            IsChecked = _pipeline.IsManuallyPaused
        };
        pauseItem.Click += OnPauseAllClick;
        menu.Items.Add(pauseItem);

        // --- Sync Now ---
        var syncNowItem = new MenuItem { Header = "Sync Now" };
        syncNowItem.Click += OnSyncNowClick;
        menu.Items.Add(syncNowItem);

        menu.Items.Add(new Separator());

        // --- Open Sync Folder (submenu or single) ---
        BuildOpenFolderItems(menu);

        // --- Settings... ---
        var settingsItem = new MenuItem { Header = "Settings..." };
        settingsItem.Click += (_, _) => _navigation.ShowSettingsWindow();
        menu.Items.Add(settingsItem);

        menu.Items.Add(new Separator());

        // --- View Errors ---
        var hasErrors = _errorCount > 0;
        var viewErrorsItem = new MenuItem
        {
            Header = "View Errors",
            IsEnabled = hasErrors
        };
        viewErrorsItem.Click += (_, _) =>
        {
            _navigation.ShowMainWindow();
            // BeginInvoke queues the search until after this click handler returns, then flags
            // only the first MainWindow whose DataContext is a MainViewModel.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                foreach (Window window in Application.Current.Windows)
                {
                    if (window is MainWindow { DataContext: MainViewModel vm })
                    {
                        vm.ScrollToErrorsRequested = true;
                        break;
                    }
                }
            });
        };
        menu.Items.Add(viewErrorsItem);

        menu.Items.Add(new Separator());

        // --- About NorvoNo ---
        var aboutItem = new MenuItem { Header = "About NorvoNo" };
        // Each click opens a new About window.
        aboutItem.Click += (_, _) => new AboutWindow().Show();
        menu.Items.Add(aboutItem);

        menu.Items.Add(new Separator());

        // --- Quit NorvoNo ---
        var quitItem = new MenuItem { Header = "Quit NorvoNo" };
        quitItem.Click += (_, _) =>
        {
            _logger.LogInformation("Quit requested from tray menu");
            Application.Current.Shutdown();
        };
        menu.Items.Add(quitItem);

        return menu;
    }

    private void BuildOpenFolderItems(ContextMenu menu)
    {
        IReadOnlyList<SyncRootConfig> syncRoots;
        lock (_syncRootsLock)
        {
            // A null cache, as when the first refresh has not finished, is treated as no roots,
            // which gives a disabled item.
            syncRoots = _cachedSyncRoots ?? Array.Empty<SyncRootConfig>();
        }

        // Refresh the cache so the next menu open has the latest data (e.g. after add/remove).
        _ = Task.Run(async () => await RefreshSyncRootCacheAsync().ConfigureAwait(false));

        if (syncRoots.Count == 0)
        {
            var openFolderItem = new MenuItem { Header = "Open Sync Folder", IsEnabled = false };
            menu.Items.Add(openFolderItem);
            return;
        }

        // With one root it opens directly; two or more get a submenu with one item per root,
        // headed by its TeamName.
        if (syncRoots.Count == 1)
        {
            // Single folder — no submenu needed.
            var path = syncRoots[0].LocalPath;
            var openFolderItem = new MenuItem { Header = "Open Sync Folder" };
            openFolderItem.Click += (_, _) => OpenFolder(path);
            menu.Items.Add(openFolderItem);
            return;
        }

        // Multiple folders — parent item with submenu.
        var parentItem = new MenuItem { Header = "Open Sync Folder" };
        foreach (var root in syncRoots)
        {
            // Copied to a local per iteration so each item's handler opens its own root's path.
            var path = root.LocalPath;
            var folderItem = new MenuItem { Header = root.TeamName };
            folderItem.Click += (_, _) => OpenFolder(path);
            parentItem.Items.Add(folderItem);
        }

        menu.Items.Add(parentItem);
    }

    private void OpenFolder(string path)
    {
        try
        {
            // The path is wrapped in quotes so paths with spaces reach Explorer as one argument;
            // failures are logged, not thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{path}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open folder {Path}", path);
        }
    }

    private void OnPauseAllClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
        {
            return;
        }

        // IsChecked already holds the new state, so checked means pause. The pipeline changes at
        // once, while saving the flag happens in the background.
        if (menuItem.IsChecked)
        {
            _pipeline.PauseAll();
            PersistManualPauseAsync(paused: true).FireAndForget(_logger);
            _logger.LogInformation("Sync manually paused via tray");
        }
        else
        {
            _pipeline.ResumeAll();
            PersistManualPauseAsync(paused: false).FireAndForget(_logger);
            _logger.LogInformation("Sync manually resumed via tray");
        }
    }

    private void OnSyncNowClick(object? sender, RoutedEventArgs e)
    {
        // Runs on the thread pool so the UI thread is not held during the sync; failures are
        // logged here.
        _ = Task.Run(async () =>
        {
            try
            {
                await _syncEngine.SyncNowAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SyncNow failed");
            }
        });
    }

    /// <summary>
    /// Persists the manual-pause flag with read-modify-write of the stored config and
    /// notifies listeners of the change.
    /// </summary>
    private async Task PersistManualPauseAsync(bool paused)
    {
        try
        {
            var config = await _configService.GetConfigAsync().ConfigureAwait(false);
            // Only SyncManuallyPaused changes; every other setting is carried over from the config
            // just read.
            var updated = config with { SyncManuallyPaused = paused };
            await _configService.SaveConfigAsync(updated).ConfigureAwait(false);
            // Listeners are notified only after the save succeeds; any failure is logged and
            // nothing is notified.
            _configChangeNotifier.NotifyChanged(updated);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist manual-pause state");
        }
    }

    /// <summary>
    /// May be raised off the UI thread. The count grows per failure, and the error icon stays until
    /// ResetErrorBadge.
    /// </summary>
    private void OnUploadFailed(object? sender, UploadFailedEventArgs e)
    {
        lock (_errorLock)
        {
            _errorCount++;
        }

        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (_trayIcon is not null)
            {
                _trayIcon.IconSource = ErrorIcon;
            }
        });
    }

    private void OnSyncStateChanged(object? sender, SyncStateChangedEventArgs e)
    {
        // Runs synchronously on the UI thread; any state not listed gets the plain name as
        // tooltip.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (_trayIcon is null) return;
            var tray = _trayIcon;

            switch (e.Current)
            {
                case SyncState.ManuallyPaused:
                    tray.ToolTipText = "NorvoNo — Sync paused";
                    break;
                case SyncState.NetworkPaused:
                    tray.ToolTipText = "NorvoNo — Waiting for network";
                    break;
                case SyncState.Syncing:
                    tray.ToolTipText = "NorvoNo — Syncing...";
                    break;
                default:
                    tray.ToolTipText = "NorvoNo";
                    break;
            }
        });
    }

    /// <summary>
    /// Loaded once from pack URIs and shared by every instance.
    /// </summary>
    private static readonly BitmapImage NormalIcon =
        new(new Uri("pack://application:,,,/NorvoNo.UI;component/Resources/Icons/evmeto-app.ico"));
    private static readonly BitmapImage ErrorIcon =
        new(new Uri("pack://application:,,,/NorvoNo.UI;component/Resources/Icons/evmeto-app-error.ico"));
}
