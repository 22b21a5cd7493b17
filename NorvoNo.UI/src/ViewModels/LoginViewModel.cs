namespace NorvoNo.UI.ViewModels;

/// <summary>
/// Registered for a separate sign-in window. Signing in, including signing in again after the
/// browser session expires, runs through the onboarding window and <see cref="OnboardingViewModel"/>.
/// </summary>
public sealed class LoginViewModel : ViewModelBase
{
}
