/*
 * Places the status panel and keeps it in step with MainViewModel. The constructor sets the
 * default spot from the primary work area. Once the window is loaded, a stored position replaces
 * that spot if WindowPositioner.IsPositionVisible accepts it on the virtual screen. Each move
 * restarts a one-second timer that saves the position, and a save still pending is made on close.
 * The status dot's fill and the errors panel follow two view model properties.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorvoNo.Core.Abstractions;
using NorvoNo.UI.Services;
using NorvoNo.UI.ViewModels;

namespace NorvoNo.UI.Views;

/// <summary>
/// The status panel: an always-on-top window at the bottom right of the work area, or where the
/// user last left it while that place is still on screen.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly IWindowPositionStore? _positionStore;
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// Stays false until OnLoaded ends, so moves from the initial placement start no save.
    /// </summary>
    private bool _placed;

    public MainWindow(MainViewModel viewModel, IWindowPositionStore? positionStore = null)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _positionStore = positionStore;
        DataContext = viewModel;

        (Left, Top) = WindowPositioner.ComputePosition(WindowPositioner.GetPrimaryWorkArea(), Width, Height);

        // A move is saved once the window has rested for a second.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SavePosition();
        };

        StatusDot.SetResourceReference(Shape.FillProperty, viewModel.StatusBrushKey);
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        LocationChanged += (_, _) =>
        {
            if (_placed)
            {
                // Restarting the timer makes a drag save once, a second after the last move.
                _saveTimer.Stop();
                _saveTimer.Start();
            }
        };
        Closed += (_, _) =>
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            // A move still waiting for its tick is saved at once.
            if (_saveTimer.IsEnabled)
            {
                _saveTimer.Stop();
                SavePosition();
            }
        };
    }

    /// <summary>
    /// Errors from LoadAsync are caught below, because this async void handler must not let them
    /// reach the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_positionStore is not null
                && await _positionStore.LoadAsync() is { } saved
                && WindowPositioner.IsPositionVisible(VirtualScreen(), saved.Left, saved.Top, ActualWidth, ActualHeight))
            {
                Left = saved.Left;
                Top = saved.Top;
            }
        }
        catch (Exception)
        {
            // No stored position: the window stays at the bottom right.
        }
        finally
        {
            // In finally so that saving is enabled even when loading fails.
            _placed = true;
        }
    }

    private void SavePosition()
    {
        // The save is not awaited; reading t.Exception marks a failed save as observed, and a
        // successful save needs nothing more.
        _positionStore?.SaveAsync(Left, Top).ContinueWith(
            static t => _ = t.Exception,
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.StatusBrushKey):
                StatusDot.SetResourceReference(Shape.FillProperty, _viewModel.StatusBrushKey);
                break;
            // Resetting the flag raises this event again; the when clause lets that change pass,
            // and a later true scrolls again.
            case nameof(MainViewModel.ScrollToErrorsRequested) when _viewModel.ScrollToErrorsRequested:
                ErrorsPanel.BringIntoView();
                _viewModel.ScrollToErrorsRequested = false;
                break;
        }
    }

    private static Rect VirtualScreen() => new(
        SystemParameters.VirtualScreenLeft,
        SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth,
        SystemParameters.VirtualScreenHeight);
}
