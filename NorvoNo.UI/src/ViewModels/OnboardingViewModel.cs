/*
 * Runs a five-step WPF setup wizard: Welcome, SignIn, ChooseTeams, ChooseFolders and Done, with
 * CurrentStep advancing as commands succeed. Sign-in uses either a typed API key or a browser
 * flow, and both pass the returned teams to PopulateTeams, which rebuilds the Teams rows used by
 * the later steps. The user selects teams and picks a local folder for each. FinishSetupAsync then
 * rejects nested folders and mounts each selected team through the onboarding service, collecting
 * failures in SkippedTeams instead of stopping. IsSigningIn and IsBrowserSigningIn jointly gate
 * the sign-in commands, and _browserCts ties URL callbacks and cancellation to the browser attempt
 * currently running.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvoNo.Api.Exceptions;
using NorvoNo.Core.Auth;
using NorvoNo.Core.Models;
using NorvoNo.Core.Onboarding;
using NorvoNo.Core.Sync;
using NorvoNo.Core.Testing;
using Microsoft.Extensions.Logging;

namespace NorvoNo.UI.ViewModels;

public sealed partial class OnboardingViewModel : ObservableObject
{
    private readonly IOnboardingService _onboardingService;
    private readonly ILogger<OnboardingViewModel> _logger;
    private readonly INestedSyncRootChecker _nestedChecker;
    private readonly IBrowserLauncher _browserLauncher;
    private CancellationTokenSource? _browserCts;
    /// <summary>
    /// A single handler instance is stored so PopulateTeams can detach it from old rows, because a
    /// freshly created lambda would not match for -=.
    /// </summary>
    private readonly PropertyChangedEventHandler _teamRowHandler;

    public OnboardingViewModel(
        IOnboardingService onboardingService,
        ILogger<OnboardingViewModel> logger,
        INestedSyncRootChecker? nestedChecker = null,
        IBrowserLauncher? browserLauncher = null)
    {
        _onboardingService = onboardingService ?? throw new ArgumentNullException(nameof(onboardingService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The optional dependencies fall back to built-in implementations, so a caller may supply
        // only the service and the logger.
        _nestedChecker = nestedChecker ?? new NoOpNestedSyncRootChecker();
        _browserLauncher = browserLauncher ?? new ShellBrowserLauncher();

        // Any property change on a team row re-raises AnySelectedTeamHasInvalidPath, because that
        // property reads row state that the collection itself never signals.
        _teamRowHandler = (_, _) => OnPropertyChanged(nameof(AnySelectedTeamHasInvalidPath));
    }

    /// <summary>
    /// Each change raises all five Is*Step flags, so views bound to one flag each show only the
    /// current step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWelcomeStep))]
    [NotifyPropertyChangedFor(nameof(IsSignInStep))]
    [NotifyPropertyChangedFor(nameof(IsChooseTeamsStep))]
    [NotifyPropertyChangedFor(nameof(IsChooseFoldersStep))]
    [NotifyPropertyChangedFor(nameof(IsDoneStep))]
    private OnboardingStep _currentStep;

    public bool IsWelcomeStep => CurrentStep == OnboardingStep.Welcome;
    public bool IsSignInStep => CurrentStep == OnboardingStep.SignIn;
    public bool IsChooseTeamsStep => CurrentStep == OnboardingStep.ChooseTeams;
    public bool IsChooseFoldersStep => CurrentStep == OnboardingStep.ChooseFolders;
    public bool IsDoneStep => CurrentStep == OnboardingStep.Done;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _apiKey = string.Empty;

    [ObservableProperty]
    private string _serverUrl = "https://prd.example";

    [ObservableProperty]
    private bool _isApiKeyVisible;

    /// <summary>
    /// Both sign-in paths set this flag, so either one in progress disables both sign-in commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignInWithBrowserCommand))]
    private bool _isSigningIn;

    [ObservableProperty]
    private string _signInError = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignInWithBrowserCommand))]
    private bool _isBrowserSigningIn;

    [ObservableProperty]
    private string _browserSignInStatus = string.Empty;

    /// <summary>
    /// Set only from the browser flow's URL callback, it drives the copyable link text and whether
    /// "Open again" is enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BrowserAuthorizationUrlText))]
    [NotifyCanExecuteChangedFor(nameof(OpenBrowserAgainCommand))]
    private Uri? _browserAuthorizationUrl;

    public string BrowserAuthorizationUrlText => BrowserAuthorizationUrl?.AbsoluteUri ?? string.Empty;

    public ObservableCollection<TeamRowViewModel> Teams { get; } = [];

    [ObservableProperty]
    private bool _isLoadingTeams;

    [ObservableProperty]
    private string _teamsLoadError = string.Empty;

    /// <summary>
    /// Only selected rows count: an unselected row with a bad path leaves this false. The value is
    /// re-read whenever _teamRowHandler fires.
    /// </summary>
    public bool AnySelectedTeamHasInvalidPath => Teams.Any(t => t.IsSelected && !t.IsPathValid);

    [ObservableProperty]
    private int _syncedTeamCount;

    public ObservableCollection<SkippedTeamEntry> SkippedTeams { get; } = [];

    /// <summary>
    /// Computed from the collection rather than observable, so FinishSetupAsync raises its change
    /// notification itself after refilling SkippedTeams.
    /// </summary>
    public bool HasSkippedTeams => SkippedTeams.Count > 0;

    [ObservableProperty]
    private bool _isSetupComplete;

    public event EventHandler? OnboardingCompleted;

    [RelayCommand]
    private void GoToSignIn()
    {
        CurrentStep = OnboardingStep.SignIn;
    }

    [RelayCommand]
    private void CancelSetup()
    {
        // Once setup has finished, cancelling does nothing; before that, the user must confirm,
        // and only then does the whole application shut down.
        if (IsSetupComplete)
        {
            return;
        }

        var result = MessageBox.Show(
            "NorvoNo is not fully configured yet.\nAre you sure you want to exit setup?",
            "Cancel Setup",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            _logger.LogInformation("Setup cancelled by user at step {Step}", CurrentStep);
            Application.Current.Shutdown();
        }
    }

    [RelayCommand]
    private void ToggleApiKeyVisibility()
    {
        IsApiKeyVisible = !IsApiKeyVisible;
    }

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        IsSigningIn = true;
        SignInError = string.Empty;

        try
        {
            _logger.LogInformation("Sign in attempt");
            // On success the service returns the teams available to this key; any exception leaves
            // the wizard on SignIn with a message in SignInError.
            var teams = await _onboardingService.LoginAsync(ApiKey);
            _logger.LogInformation("Sign in successful, {Count} teams available", teams.Count);

            // The key is wiped after a successful sign-in so it does not remain in the bound
            // property; this also re-evaluates SignInCommand's CanExecute.
            ApiKey = string.Empty;
            PopulateTeams(teams);
            ApiKey = string.Empty;
            CurrentStep = OnboardingStep.ChooseTeams;
        }
        catch (EvmetoAuthException)
        {
            // Auth failures map to an invalid-key message and the exception is not logged; network
            // failures are logged with the exception and name ServerUrl.
            _logger.LogWarning("Sign in failed: invalid API key");
            SignInError = "Invalid API key. Please check and try again.";
        }
        catch (EvmetoNetworkException ex)
        {
            _logger.LogWarning(ex, "Sign in failed: network error");
            SignInError = $"Could not connect to {ServerUrl}. Check your connection.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sign in failed unexpectedly");
            SignInError = "Sign in failed. Check log for details.";
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>
    /// A key of "   " is whitespace only, so the command stays disabled until real text is entered.
    /// </summary>
    private bool CanSignIn() =>
        !IsSigningIn && !IsBrowserSigningIn && !string.IsNullOrWhiteSpace(ApiKey);

    private void PopulateTeams(IReadOnlyList<Team> teams)
    {
        // Detaching the shared handler before clearing stops discarded rows from raising
        // notifications into this view model.
        foreach (var existing in Teams)
        {
            existing.PropertyChanged -= _teamRowHandler;
        }

        Teams.Clear();
        // Personal teams sort with key 0 and others with key 1, then by name. For example,
        // personal "Zed" and shared "Alpha" list as Zed, then Alpha.
        foreach (var team in teams.OrderBy(t => !t.IsPersonal ? 1 : 0).ThenBy(t => t.Name))
        {
            var row = new TeamRowViewModel(team.Id, team.Name, team.IsPersonal, _nestedChecker);
            row.PropertyChanged += _teamRowHandler;
            Teams.Add(row);
        }
    }

    private bool CanSignInWithBrowser() => !IsSigningIn && !IsBrowserSigningIn;

    [RelayCommand(CanExecute = nameof(CanSignInWithBrowser))]
    private async Task SignInWithBrowserAsync()
    {
        // Each attempt owns a fresh token source, disposed when the method exits. Storing it in
        // _browserCts lets CancelBrowserSignIn reach it and lets URL callbacks check that they
        // belong to this attempt.
        using var cts = new CancellationTokenSource();
        _browserCts = cts;
        IsBrowserSigningIn = true;
        // IsSigningIn is also set so the API-key command is disabled during the browser flow.
        IsSigningIn = true;
        SignInError = string.Empty;
        BrowserSignInStatus = "Opening browser… Authorize NorvoNo, then wait here.";
        BrowserAuthorizationUrl = null;

        // The relay captures this attempt's token source so that URLs arriving for an attempt that
        // is no longer current can be recognised and dropped.
        var urlRelay = (Uri url) => OnBrowserAuthorizationUrl(url, cts);

        try
        {
            _logger.LogInformation("Browser sign in attempt");
            var teams = await _onboardingService.LoginWithBrowserAsync(urlRelay, cts.Token);
            _logger.LogInformation("Browser sign in successful, {Count} teams available", teams.Count);
            PopulateTeams(teams);
            CurrentStep = OnboardingStep.ChooseTeams;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through CancelBrowserSignIn or BackToWelcome surfaces here and is
            // reported as a user cancel rather than an error.
            _logger.LogInformation("Browser sign in cancelled by user");
            SignInError = "Sign in was cancelled.";
        }
        catch (TimeoutException ex)
        {
            _logger.LogWarning(ex, "Browser sign in timed out");
            SignInError = "Sign in timed out. Check the browser window and try again.";
        }
        catch (AuthException ex)
        {
            _logger.LogWarning(ex, "Browser sign in failed");
            // The AuthException message is shown to the user unchanged.
            SignInError = ex.Message;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Browser login failed: network error");
            SignInError = $"Could not connect to {ServerUrl}. Check your connection.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Browser sign in failed unexpectedly");
            SignInError = "Sign in failed. Check log for details.";
        }
        finally
        {
            // Resetting _browserCts before the using disposes the source means a later cancel
            // finds null, and clearing the URL disables "Open again".
            _browserCts = null;
            IsBrowserSigningIn = false;
            IsSigningIn = false;
            BrowserSignInStatus = string.Empty;
            BrowserAuthorizationUrl = null;
        }
    }

    private void OnBrowserAuthorizationUrl(Uri url, CancellationTokenSource attempt)
    {
        // A callback from a finished or replaced attempt is ignored; after the finally block
        // resets _browserCts to null, a late URL no longer matches.
        if (!ReferenceEquals(_browserCts, attempt))
        {
            return;
        }

        BrowserAuthorizationUrl = url;
        BrowserSignInStatus =
            "Waiting for authorization in your browser. If it did not open, use \"Open again\" or copy the link below.";
    }

    [RelayCommand]
    private void CancelBrowserSignIn()
    {
        try
        {
            // Null when no browser attempt is running. The source may already be disposed at the
            // end of SignInWithBrowserAsync, so ObjectDisposedException is swallowed and the
            // cancel becomes a no-op.
            _browserCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenBrowserAgain))]
    private void OpenBrowserAgain()
    {
        // Copying to a local means the null check and the Open call see the same value.
        var url = BrowserAuthorizationUrl;
        if (url is null)
        {
            return;
        }

        try
        {
            _browserLauncher.Open(url);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Only these two failure kinds are turned into a status hint to copy the link by hand;
            // other exceptions propagate.
            _logger.LogWarning(ex, "Could not open the default browser again");
            BrowserSignInStatus = "Could not open the browser. Copy the link below and open it manually.";
        }
    }

    /// <summary>
    /// Enabled only while a browser attempt is running and has already delivered its authorization
    /// URL.
    /// </summary>
    private bool CanOpenBrowserAgain() => IsBrowserSigningIn && BrowserAuthorizationUrl is not null;

    [RelayCommand]
    private void BackToWelcome()
    {
        // Cancels any running browser attempt so leaving the step does not leave it waiting; that
        // attempt's own finally block resets the sign-in flags.
        CancelBrowserSignIn();
        SignInError = string.Empty;
        ApiKey = string.Empty;
        CurrentStep = OnboardingStep.Welcome;
    }

    [RelayCommand]
    private void BackToSignIn()
    {
        SignInError = string.Empty;
        CurrentStep = OnboardingStep.SignIn;
    }

    [RelayCommand]
    private void SelectAllTeams()
    {
        foreach (var team in Teams)
        {
            // Selects every row regardless of path validity; FinishSetupAsync later skips rows
            // whose path fails validation.
            team.IsSelected = true;
        }
    }

    [RelayCommand]
    private void DeselectAllTeams()
    {
        foreach (var team in Teams)
        {
            team.IsSelected = false;
        }
    }

    [RelayCommand]
    private void GoToChooseFolders()
    {
        var selected = Teams.Where(t => t.IsSelected).ToList();
        // With nothing selected, the command does nothing and the wizard stays on ChooseTeams.
        if (selected.Count == 0)
        {
            return;
        }

        CurrentStep = OnboardingStep.ChooseFolders;
    }

    [RelayCommand]
    private void BrowseForFolder(TeamRowViewModel? team)
    {
        if (team is null)
        {
            return;
        }

        // The dialog starts in the team's current folder if it exists, otherwise in the user's
        // profile folder.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = $"Choose folder for {team.Name}",
            InitialDirectory = Directory.Exists(team.LocalPath)
                ? team.LocalPath
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Multiselect = false,
        };

        // ShowDialog returns a nullable bool; only true means a folder was picked, and false or
        // null leaves the row unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var folder = dialog.FolderName;

        // The validator returns null for an acceptable path and an error message otherwise.
        var validationError = FolderPathValidator.Validate(folder);
        if (validationError is not null)
        {
            MessageBox.Show(validationError, "Invalid folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An existing non-empty folder needs explicit consent; declining keeps the previous
        // LocalPath.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
        {
            var result = MessageBox.Show(
                $"The folder '{folder}' is not empty.\n\nExisting files will be mixed with synced content. Continue?",
                "Folder not empty",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        team.LocalPath = folder;
    }

    [RelayCommand]
    private void BackToChooseTeams()
    {
        CurrentStep = OnboardingStep.ChooseTeams;
    }

    [RelayCommand]
    private async Task FinishSetupAsync()
    {
        var selected = Teams.Where(t => t.IsSelected).ToList();

        _logger.LogInformation("Finishing setup with {Count} teams", selected.Count);

        // Trailing separators are trimmed so that "C:\Sync\" and "C:\Sync" compare alike in the
        // nesting check.
        var selectedPaths = selected.Select(t => t.LocalPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)).ToList();

        // Every ordered pair is checked, so nesting is found whichever team comes first. Appending
        // the separator keeps siblings apart: "C:\Sync\A" is inside "C:\Sync", but "C:\Sync2" is
        // not. The comparison ignores case, and any hit aborts before anything is mounted.
        for (var i = 0; i < selectedPaths.Count; i++)
        {
            for (var j = 0; j < selectedPaths.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }

                if (selectedPaths[i].StartsWith(
                        selectedPaths[j] + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        $"Folder '{selectedPaths[i]}' is inside '{selectedPaths[j]}'.\n\n" +
                        "Nested sync roots are not supported. Please choose separate folders for each team.",
                        "Nested sync roots",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
        }

        var mounted = 0;
        // SkippedTeams is rebuilt on each run so entries from an earlier attempt do not
        // accumulate.
        SkippedTeams.Clear();

        foreach (var team in selected)
        {
            // Paths are validated again here because a row's path may not have come through
            // BrowseForFolder; an invalid row is listed as skipped and never mounted.
            var validationError = FolderPathValidator.Validate(team.LocalPath);
            if (validationError is not null)
            {
                _logger.LogWarning(
                    "Skipping team {TeamId} ({Name}): invalid path: {Error}",
                    team.TeamId, team.Name, validationError);
                SkippedTeams.Add(new SkippedTeamEntry(team.Name, validationError));
                continue;
            }

            try
            {
                // Teams are mounted one at a time in selection order. A failure is mapped to a
                // user message and the loop continues, so one bad team does not block the others.
                await _onboardingService.MountTeamAsync(team.TeamId, team.LocalPath);
                mounted++;
                _logger.LogInformation("Mounted team {TeamId} at {Path}", team.TeamId, team.LocalPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to mount team {TeamId} ({Name})", team.TeamId, team.Name);
                SkippedTeams.Add(new SkippedTeamEntry(team.Name, SyncRootErrorMapper.GetUserMessage(ex)));
            }
        }

        OnPropertyChanged(nameof(HasSkippedTeams));
        // With 3 teams selected, 1 invalid path and 1 mount that throws, SyncedTeamCount is 1 and
        // SkippedTeams holds 2 entries. Done is still reached and IsSetupComplete is true, so
        // CancelSetup no longer prompts.
        SyncedTeamCount = mounted;
        IsSetupComplete = true;
        CurrentStep = OnboardingStep.Done;
    }

    [RelayCommand]
    private void CompleteOnboarding()
    {
        _logger.LogInformation("Onboarding complete");
        // Only raises the event; closing the wizard or moving on is left to subscribers.
        OnboardingCompleted?.Invoke(this, EventArgs.Empty);
    }
}
