/*
 * Onboarding steps, declared in order from Welcome to Done.
 */
namespace NorvoNo.UI.ViewModels;

public enum OnboardingStep
{
    Welcome,
    SignIn,
    ChooseTeams,
    ChooseFolders,
    Done
}
