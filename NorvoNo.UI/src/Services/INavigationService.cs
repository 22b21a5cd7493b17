/*
 * Contract for opening the main, settings and onboarding windows and closing the settings window.
 */
namespace NorvoNo.UI.Services;

public interface INavigationService
{
    void ShowMainWindow();
    void ShowSettingsWindow();
    void ShowOnboardingWindow();
    void CloseSettingsWindow();
}
