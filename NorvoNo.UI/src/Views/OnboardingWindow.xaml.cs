using System.ComponentModel;
using System.Windows;
using NorvoNo.UI.ViewModels;

namespace NorvoNo.UI.Views;

/// <summary>
/// Onboarding, bound to OnboardingViewModel. A PasswordBox cannot bind its text, so the hidden
/// API key box and the view model's ApiKey are kept equal here.
/// </summary>
public partial class OnboardingWindow : Window
{
    private readonly OnboardingViewModel _viewModel;

    public OnboardingWindow(OnboardingViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Closed += (_, _) => viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnApiKeyBoxChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel.ApiKey != ApiKeyBox.Password)
        {
            _viewModel.ApiKey = ApiKeyBox.Password;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingViewModel.ApiKey) && ApiKeyBox.Password != _viewModel.ApiKey)
        {
            ApiKeyBox.Password = _viewModel.ApiKey;
        }
    }
}
