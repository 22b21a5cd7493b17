using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using NorvoNo.Core.Onboarding;
using NorvoNo.Core.Sanitization;
using NorvoNo.Core.Sync;

namespace NorvoNo.UI.ViewModels;

/// <summary>
/// One team in onboarding: whether to sync it and the folder to sync it into. The folder starts as
/// %USERPROFILE%\Evmeto\{team name} and is checked on every change, first by
/// <see cref="FolderPathValidator"/>, then against the sync roots already registered.
/// </summary>
public sealed partial class TeamRowViewModel : ObservableObject
{
    private readonly INestedSyncRootChecker _nestedChecker;
    private int _checkVersion;

    public TeamRowViewModel(string teamId, string name, bool isPersonal, INestedSyncRootChecker nestedChecker)
    {
        TeamId = teamId;
        Name = name;
        IsPersonal = isPersonal;
        _nestedChecker = nestedChecker ?? throw new ArgumentNullException(nameof(nestedChecker));
        LocalPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Evmeto",
            WindowsNameSanitizer.Sanitize(name));
    }

    public string TeamId { get; }

    public string Name { get; }

    public bool IsPersonal { get; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _localPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPathValid))]
    private string? _pathError;

    public bool IsPathValid => PathError is null;

    partial void OnLocalPathChanged(string value) => _ = ValidatePathAsync(value);

    private async Task ValidatePathAsync(string path)
    {
        // Only the newest path's result is kept; a check still running for an older path is
        // dropped when it ends.
        var version = ++_checkVersion;
        var error = FolderPathValidator.Validate(path);
        PathError = error;
        if (error is not null)
        {
            return;
        }

        string? nestedError;
        try
        {
            nestedError = await _nestedChecker.CheckAsync(path);
        }
        catch (Exception ex)
        {
            nestedError = $"Could not check the folder: {ex.Message}";
        }

        if (version == _checkVersion)
        {
            PathError = nestedError;
        }
    }
}
