using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorvoNo.Core.Abstractions;
using NorvoNo.Core.Onboarding;
using NorvoNo.Core.Services;
using NorvoNo.UI.ViewModels;
using NorvoNo.UI.Views;

namespace NorvoNo.UI.Services;

/// <summary>
/// Opens the app's windows, one of each kind; asking for a window that is already open brings it
/// to the front. Each window's view model comes from a service scope of its own, disposed when the
/// window closes, so the view model's event subscriptions end with the window. Calls from other
/// threads are passed to the UI thread.
/// </summary>
public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _services;
    private readonly IOnboardingService _onboarding;
    private readonly ILogger<NavigationService> _logger;
    private MainWindow? _mainWindow;
    private SettingsWindow? _settingsWindow;
    private OnboardingWindow? _onboardingWindow;

    public NavigationService(
        IServiceProvider services,
        IOnboardingService onboarding,
        ILogger<NavigationService> logger)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _onboarding = onboarding ?? throw new ArgumentNullException(nameof(onboarding));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // Resolved on use: the tray service itself takes this service.
    private TrayIconService Tray => _services.GetRequiredService<TrayIconService>();

    /// <summary>
    /// Shows the tray icon, then the onboarding window when nobody is signed in or no team is
    /// mounted, else the main window, or nothing more when started minimized (as auto-start
    /// does). Failures are logged; the tray icon stays.
    /// </summary>
    public async Task ShowInitialWindowAsync(bool startMinimized)
    {
        try
        {
            await OnUiThreadAsync(() => Tray.Show()).ConfigureAwait(false);

            var status = await _onboarding.GetStatusAsync().ConfigureAwait(false);
            var needsSetup = !status.IsAuthenticated || status.MountedTeamCount == 0;
            _logger.LogInformation(
                "Startup: signed in={SignedIn}, mounted teams={Mounted}, minimized={Minimized}",
                status.IsAuthenticated, status.MountedTeamCount, startMinimized);

            await OnUiThreadAsync(() =>
            {
                if (needsSetup)
                {
                    ShowOnboardingWindow();
                }
                else if (!startMinimized)
                {
                    ShowMainWindow();
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not show the first window");
        }
    }

    public void ShowMainWindow()
    {
        if (!IsOnUiThread(ShowMainWindow))
        {
            return;
        }

        if (_mainWindow is null)
        {
            var scope = _services.CreateScope();
            var viewModel = scope.ServiceProvider.GetRequiredService<MainViewModel>();
            var window = new MainWindow(viewModel, scope.ServiceProvider.GetService<IWindowPositionStore>());
            window.Closed += (_, _) =>
            {
                _mainWindow = null;
                scope.Dispose();
            };
            _mainWindow = window;
            _ = viewModel.InitialiseAsync();
        }

        BringToFront(_mainWindow);
        // The window lists the failures the red tray icon stands for.
        Tray.ResetErrorBadge();
    }

    public void ShowSettingsWindow()
    {
        if (!IsOnUiThread(ShowSettingsWindow))
        {
            return;
        }

        if (_settingsWindow is null)
        {
            var scope = _services.CreateScope();
            var viewModel = scope.ServiceProvider.GetRequiredService<SettingsViewModel>();
            var window = new SettingsWindow { DataContext = viewModel };
            window.Closed += (_, _) =>
            {
                _settingsWindow = null;
                scope.Dispose();
            };
            _settingsWindow = window;
            _ = viewModel.LoadAsync();
        }

        BringToFront(_settingsWindow);
    }

    public void CloseSettingsWindow()
    {
        if (!IsOnUiThread(CloseSettingsWindow))
        {
            return;
        }

        _settingsWindow?.Close();
    }

    public void ShowOnboardingWindow()
    {
        if (!IsOnUiThread(ShowOnboardingWindow))
        {
            return;
        }

        if (_onboardingWindow is null)
        {
            var scope = _services.CreateScope();
            var viewModel = scope.ServiceProvider.GetRequiredService<OnboardingViewModel>();
            var window = new OnboardingWindow(viewModel);
            window.Closing += (_, e) =>
            {
                // Until setup is complete, closing the window asks, as Cancel does, whether to
                // quit. The question is asked after this close is refused; a close made by the
                // app shutting down cannot be refused, and then finds the window gone.
                if (viewModel.IsSetupComplete)
                {
                    return;
                }

                e.Cancel = true;
                window.Dispatcher.InvokeAsync(() =>
                {
                    if (ReferenceEquals(_onboardingWindow, window))
                    {
                        viewModel.CancelSetupCommand.Execute(null);
                    }
                });
            };
            viewModel.OnboardingCompleted += (_, _) => OnOnboardingCompleted(window);
            window.Closed += (_, _) =>
            {
                _onboardingWindow = null;
                scope.Dispose();
            };
            _onboardingWindow = window;
        }

        BringToFront(_onboardingWindow);
    }

    private void OnOnboardingCompleted(OnboardingWindow window)
    {
        window.Close();
        ShowMainWindow();

        // The sync engine connects the teams stored when it starts, so it is restarted to take in
        // the teams just mounted.
        var engine = _services.GetServices<IHostedService>().OfType<SyncEngineHostedService>().FirstOrDefault();
        if (engine is not null)
        {
            Task.Run(() => engine.RestartAsync()).FireAndForget(_logger);
        }
    }

    private static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }

    /// <summary>
    /// True on the UI thread. Elsewhere the action is queued to the UI thread and the answer is
    /// false, so the caller returns at once.
    /// </summary>
    private static bool IsOnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return false;
        }

        if (dispatcher.CheckAccess())
        {
            return true;
        }

        dispatcher.InvokeAsync(action);
        return false;
    }

    private static Task OnUiThreadAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null ? Task.CompletedTask : dispatcher.InvokeAsync(action).Task;
    }
}
